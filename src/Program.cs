namespace PeltaFen;

internal static class Program
{
    /// <summary>系統匣程式進入點。</summary>
    [STAThread]
    private static void Main() => Application.Run(new TrayApp());
}
