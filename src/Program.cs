/*
 * A console entry point that builds a downLoadFile keyed by the first argument, or "0" when none
 * is given, and prints its messages, percentages and completion.
 */
using System;
namespace SoftRepairTool
{
    static class Program
    {
        static void Main(string[] args)
        {
            downLoadFile down = new downLoadFile(null, args.Length > 0 ? args[0] : "0");
            down.OutInfo += Console.WriteLine;
            down.ShowPercent += Precent => Console.WriteLine(Precent + "%");
            down.DownloadComplete += sender => Console.WriteLine("修复完成");
            // The || short-circuits, so CheckUpdate runs only when CheckSetUp returns false, and
            // the download starts when CheckSetUp returns true or CheckUpdate returns false.
            if (down.CheckSetUp() || !down.CheckUpdate())
                down.StartDownload();
            else
                Console.WriteLine("文件已是最新版本");
        }
    }
}
