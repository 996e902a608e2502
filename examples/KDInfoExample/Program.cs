using System;
using System.IO;
using KDInfo;

namespace KDInfoExample
{
    /// <summary>
    /// Example caller of KDInfo: query URLs from the codes file, the trace text of a tracking page, and traces from the
    /// tracking web API (through http_proxy). KDInfoExample.exe page.html appKey number...
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string codes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kdcodes.txt");
            Kuaidi kuaidi = new Kuaidi();
            foreach (string company in new[] { "顺丰速运", "圆通快递", "某某物流" })
                Console.WriteLine(company + ": " + kuaidi.URLCreater(company, "SF1234567890123", codes));

            Console.WriteLine(kuaidi.GuijiGetFromHTML(File.ReadAllText(args[0])));

            string[] express = { "SF\t顺丰速运", "YTO\t圆通速递" };
            for (int i = 2; i < args.Length; i++)
                Console.WriteLine(new KdApiOrderDistinguish().getOrderTracesByJson(args[i], "", args[1], express).Replace('\b', '\n'));
        }
    }
}
