/*
 * Tests BusinessVerifyServiceOptions in two parts. VerifyServiceOptions checks a licence with a
 * server and reports the terminal. UploadTerminalDesktopConfig and QueryUnAvailableModules queue
 * module lists per product and write them to SSMModules after a configured delay. Each test
 * overrides settings through TestSupport.UseSettings and reads back what the licence server
 * received through TestSupport. Names carry the Run value, so caches and rows from other runs
 * never match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MedicalManage.Business.Core;
using MedicalManage.Model.Core;
using Newtonsoft.Json.Linq;
using Xunit;

public class VerifyServiceOptionsTests
{
    /// <summary>
    /// One value per test run, shared by all tests of the class.
    /// </summary>
    static readonly string Run = Guid.NewGuid().ToString("N");

    static VerifyServiceOptionsInputParam Terminal(string mac, string product)
    {
        // Version depends on the MAC length: mac-1 gives 1.0.5 and mac-22 gives 1.0.6, so the two
        // terminals differ in every field.
        return new VerifyServiceOptionsInputParam { TerminalMac = mac, TerminalNo = "no-" + mac, ProductName = product, Version = "1.0." + mac.Length };
    }

    [Fact]
    public void VerifyServiceOptions_RefusedLicence_ReturnsEmptyAndReportsEachCallsTerminal()
    {
        string appId = "hospital-" + Run, a = "A-" + Run, b = "B-" + Run;
        // The third call repeats the first terminal to show that a repeat is reported again.
        var calls = new[] { Terminal("mac-1", a), Terminal("mac-22", b), Terminal("mac-1", a) };
        using (TestSupport.UseSettings(("appid", appId)))
        {
            var service = new BusinessVerifyServiceOptions();
            Assert.All(calls, call => Assert.Equal(string.Empty, service.VerifyServiceOptions(call)));
        }

        // The licence server refuses every time, so each call is a cache miss: it reports the
        // queued product and terminal, and the queue is cleared after each upload.
        var received = TestSupport.LicenceServerReceived(" Hospital-Key=" + appId + " ");
        // Expects six requests in order: a model upload, then a terminal upload, for each of the
        // three calls.
        Assert.Equal(Enumerable.Repeat(new[] { "/model/upload", "/terminal/upload" }, 3).SelectMany(p => p), received.Select(r => r.Path));
        // Each model upload body is a JSON array holding just that call's product name.
        Assert.Equal(new[] { a, b, a }, received.Where(r => r.Path == "/model/upload").Select(r => (string)Assert.Single(JArray.Parse(r.Body))));
        var terminals = received.Where(r => r.Path == "/terminal/upload").Select(r => (JObject)Assert.Single(JArray.Parse(r.Body))).ToList();
        for (int i = 0; i < calls.Length; i++)
        {
            // The property names and their order must match exactly.
            Assert.Equal(new[] { "TerminalMac", "TerminalNo", "ProductName", "Version" }, terminals[i].Properties().Select(p => p.Name));
            Assert.Equal(new[] { calls[i].TerminalMac, calls[i].TerminalNo, calls[i].ProductName, calls[i].Version }, terminals[i].Properties().Select(p => (string)p.Value));
        }
    }

    /// <summary>
    /// Runs once with appid unset and once with serviceurl unset.
    /// </summary>
    [Theory]
    [InlineData("appid")]
    [InlineData("serviceurl")]
    public void VerifyServiceOptions_SettingMissing_SendsNothing(string missing)
    {
        string mac = "mac-" + Guid.NewGuid().ToString("N");
        using (TestSupport.UseSettings((missing, null)))
        {
            Assert.Equal(string.Empty, new BusinessVerifyServiceOptions().VerifyServiceOptions(Terminal(mac, "A-" + mac)));
        }

        // No request mentioning this MAC reached the licence server.
        Assert.Empty(TestSupport.LicenceServerReceived(mac));
    }

    [Fact]
    public void UploadTerminalDesktopConfig_SyncsMergedModulesAfterTheDelay()
    {
        string p1 = "P1-" + Run, p2 = "P2-" + Run;
        var service = new BusinessVerifyServiceOptions();
        using (TestSupport.UseSettings(("appid", "desktop-" + Run), ("syncprocdelaysecond", "1")))
        {
            // The two uploads for p1 overlap on m2, and the stored result must be their union with
            // m2 kept once.
            service.UploadTerminalDesktopConfig(new UploadTerminalDesktopConfigInputParam { ProductName = p1, DesktopModels = new List<string> { "m1", "m2" } });
            service.UploadTerminalDesktopConfig(new UploadTerminalDesktopConfigInputParam { ProductName = p1, DesktopModels = new List<string> { "m2", "m3" } });
            service.UploadTerminalDesktopConfig(new UploadTerminalDesktopConfigInputParam { ProductName = p2, DesktopModels = new List<string> { "m4" } });
            // Before the one-second delay has passed, nothing is written yet.
            Assert.Empty(service.QueryUnAvailableModules(p1));
            // Three seconds leave room for the one-second delayed write.
            Thread.Sleep(3000);
        }

        var stored = TestSupport.Query("select ProductName, ModuleName from SSMModules where ProductName in (@p1, @p2) order by ProductName, ModuleName", ("@p1", p1), ("@p2", p2));
        Assert.Equal(new[] { p1 + " m1", p1 + " m2", p1 + " m3", p2 + " m4" }, stored.Select(r => r[0] + " " + r[1]));

        // Marking m2 available drops it from p1's unavailable list, leaving m1 and m3.
        TestSupport.Execute("update SSMModules set Available = @available where ProductName = @product and ModuleName = @module", ("@available", true), ("@product", p1), ("@module", "m2"));
        Assert.Equal(new[] { "m1", "m3" }, service.QueryUnAvailableModules(p1).OrderBy(m => m));
        Assert.Equal(new[] { "m4" }, service.QueryUnAvailableModules(p2));
    }

    [Fact]
    public void UploadTerminalDesktopConfig_FailedSync_TheNextUploadSyncsAgain()
    {
        string product = "P3-" + Run;
        var service = new BusinessVerifyServiceOptions();
        using (TestSupport.UseSettings(("appid", "failing-" + Run), ("syncprocdelaysecond", "1")))
        {
            // With no module list the delayed write fails; the list given next is merged and written.
            service.UploadTerminalDesktopConfig(new UploadTerminalDesktopConfigInputParam { ProductName = product });
            Thread.Sleep(2000);
            // Sent after the failed write's delay has passed; the second sleep lets this upload's
            // own delayed write finish.
            service.UploadTerminalDesktopConfig(new UploadTerminalDesktopConfigInputParam { ProductName = product, DesktopModels = new List<string> { "m1" } });
            Thread.Sleep(2000);
        }

        Assert.Equal(new[] { "m1" }, service.QueryUnAvailableModules(product));
    }

    [Fact]
    public void UploadTerminalDesktopConfig_WhileTheSyncRuns_IsWrittenToo()
    {
        var products = Enumerable.Range(0, 100).Select(i => "P4-" + i + "-" + Run).ToList();
        var service = new BusinessVerifyServiceOptions();
        using (TestSupport.UseSettings(("appid", "busy-" + Run), ("syncprocdelaysecond", "1")))
        {
            products.ForEach(p => service.UploadTerminalDesktopConfig(new UploadTerminalDesktopConfigInputParam { ProductName = p, DesktopModels = new List<string> { "m" } }));
            while (service.QueryUnAvailableModules(products[0]).Count == 0) Thread.Sleep(10);
            products.Add("P4-late-" + Run);
            // Through another instance, as a service that makes one per call: the cache is shared.
            new BusinessVerifyServiceOptions().UploadTerminalDesktopConfig(new UploadTerminalDesktopConfigInputParam { ProductName = products.Last(), DesktopModels = new List<string> { "m" } });
            // Polls for up to 100 × 100 ms, ten seconds in all, for the late product to appear.
            for (int i = 0; i < 100 && service.QueryUnAvailableModules(products.Last()).Count == 0; i++) Thread.Sleep(100);
        }

        // All 101 products, the late one included, must end up with module m.
        Assert.All(products, p => Assert.Equal(new[] { "m" }, service.QueryUnAvailableModules(p)));
    }
}
