/*
 * Tests KDInfo's query URL builder and HTML trace parser offline, and its web API trace lookup
 * against the KdApi stub. KdApiStub starts the stub once for the test class on a free loopback
 * port and sends WebRequest's default proxy there. On Dispose it restores the saved proxy and ends
 * the process. Express lists each carrier as a code and a name separated by a tab.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using KDInfo;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The tracking web API stand-in (stubs/KdApi) on a free loopback port, set as this process's web proxy.</summary>
    public class KdApiStub : IDisposable
    {
        public const string AppKey = "test-key";
        Process process;
        IWebProxy saved = WebRequest.DefaultWebProxy;

        public KdApiStub()
        {
            // Port 0 lets the system pick a free port, which is closed again so the stub can bind
            // it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            process = Process.Start(new ProcessStartInfo("mono", "KdApi.exe " + port + " " + AppKey) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the stub's "listening on" line means the tests start only after it accepts
            // connections.
            process.StandardOutput.ReadLine();
            // Every WebRequest in this process that uses the default proxy now reaches the stub.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = saved;
            process.Kill();
            process.WaitForExit();
        }
    }

    public class KDInfoTests : IClassFixture<KdApiStub>
    {
        static readonly string Codes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kdcodes.txt");
        static readonly string[] Express = { "SF\t顺丰速运", "YD\t韵达快递" };

        static string Traces(string number, string company, string appKey = KdApiStub.AppKey)
        {
            return new KdApiOrderDistinguish().getOrderTracesByJson(number, company, appKey, Express);
        }

        [Fact]
        public void URLCreater_BuildsTheQueryUrlFromTheCodesFile()
        {
            Assert.StartsWith("http://www.kuaidi.com/chaxun?com=shunfeng&nu=SF1&time=", new Kuaidi().URLCreater("顺丰速运", "SF1", Codes));
        }

        [Fact]
        public void URLCreater_TriesTheOtherSuffixes_ThenGivesTheHomePage()
        {
            Assert.StartsWith("http://www.kuaidi.com/chaxun?com=yuantong&nu=YT1&time=", new Kuaidi().URLCreater("圆通快运", "YT1", Codes));
            Assert.Equal("http://www.kuaidi.com/", new Kuaidi().URLCreater("无名物流", "X1", Codes));
        }

        [Fact]
        public void GuijiGetFromHTML_ReadsATimelineWithTwoLinks()
        {
            string html = "<html><ul class=\"timeline a_timeline js_data\">\n\t<li><span>2026-12-01 09:00</span><span class=\"kd_con\">已揽收 <a target=\"_blank\" href=\"tel:1\">1</a></span></li>"
                + "<li><span>2026-12-02 10:00</span><span class=\"kd_con\">派送中 <a target=\"_blank\" href=\"tel:2\">2</a> 请等候</span></li>\n</ul></html>";

            // Each li gives its time, a full-width space and its text without the <a> elements,
            // then a blank line.
            Assert.Equal("2026-12-01 09:00　已揽收 \r\n\r\n2026-12-02 10:00　派送中  请等候\r\n\r\n", new Kuaidi().GuijiGetFromHTML(html));
        }

        [Fact]
        public void GuijiGetFromHTML_AnswersAnEmptyPageAndAPageWithoutATimeline()
        {
            Assert.Equal("暂不支持此快递公司", new Kuaidi().GuijiGetFromHTML(""));
            Assert.Equal("解析错误,单号不存在或者已经过期", new Kuaidi().GuijiGetFromHTML("<html><ul class=\"other\"></ul></html>"));
        }

        [Fact]
        public void GetOrderTraces_ReadsAKnownParcel_AndSaysNoInformationForAnUnknownOne()
        {
            // Header and traces are split by \b; each trace pads its time with full-width spaces
            // to 20 characters.
            Assert.Equal("顺丰速运：SF1234567890123（已签收）\b" + "2026-12-02 10:00:00".PadRight(20, '　') + "上海 已签收\r\n\r\n"
                + "2026-12-01 09:00:00".PadRight(20, '　') + "深圳 已揽收\r\n\r\n", Traces("SF1234567890123", ""));
            Assert.Equal("顺丰速运：SF0000000000000（暂无信息）\b暂无轨迹信息", Traces("SF0000000000000", ""));
        }

        [Fact]
        public void GetOrderTraces_TakesTheCarrierFromTheList_ThenByItsName_ThenTheFirstRecognised()
        {
            // 韵达 is found in Express as YD; 申通物流 is matched to 申通快递 by name; 某某 matches nothing,
            // so the first carrier recognised for the number, 中通, is used.
            Assert.StartsWith("韵达快递：123456789012（暂无信息）", Traces("123456789012", "韵达"));
            Assert.StartsWith("申通快递：123456789012（在途）\b" + "2026-12-05 08:00:00".PadRight(20, '　') + "北京", Traces("123456789012", "申通物流"));
            Assert.StartsWith("中通快递：123456789012（在途）\b" + "2026-12-04 08:00:00".PadRight(20, '　') + "广州", Traces("123456789012", "某某"));
        }

        [Fact]
        public void GetOrderTraces_NamesTheState()
        {
            Assert.StartsWith("圆通速递：YT1234567890123（问题件）", Traces("YT1234567890123", ""));
            Assert.StartsWith("中通快递：123456789012（在途）", Traces("123456789012", ""));
        }

        [Fact]
        public void GetOrderTraces_WithAWrongKeyIsRefused()
        {
            // The stub refuses the wrong key's DataSign, and the lookup answers with the
            // no-information text.
            Assert.Equal("顺丰速运：SF1234567890123（暂无信息）\b暂无此快递单号的物流信息，您可以通过其官网进行查询", Traces("SF1234567890123", "顺丰", "wrong"));
        }

        [Fact]
        public void DHAndZTOrderTraces_RecogniseTheCarriersAndSubscribe()
        {
            KdApiOrderDistinguish api = new KdApiOrderDistinguish();
            api.getOrderTracesByJson("SF1234567890123", "", KdApiStub.AppKey, Express);

            // Recognising 123456789012 is expected to list ZTO before STO.
            KDNO2KDGS recognised = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<KDNO2KDGS>(api.DHorderTracesSubByJson("123456789012"));
            Assert.Equal(new[] { "ZTO", "STO" }, Array.ConvertAll(recognised.Shippers, s => s.ShipperCode));
            Assert.Contains("\"Success\":true", api.ZTorderTracesSubByJson("123456789012"));
        }
    }
}
