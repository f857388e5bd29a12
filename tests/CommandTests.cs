using System.Linq;
using AcadLt;
using Autodesk.Windows;
using JalvoNia.Acad;
using JalvoNia.Core;
using Xunit;

namespace JalvoNia.Tests
{
    public class CommandTests
    {
        public CommandTests()
        {
            // xUnit creates a new instance for each test, so this load runs before every test.
            TestHost.Load();
        }

        [Fact]
        public void LoadPrintsTheCommandsAndInstallsRibbonAndMenu()
        {
            Assert.Contains("迪速批量打印 已加载。命令: JALVONIA, JALVONIASCAN, JALVONIASET, JALVONIAREG, JALVONIAABOUT", Host.History);
            RibbonTab tab = ComponentManager.Ribbon.Tabs.First(t => t.Title == "迪速批量打印");
            Assert.Equal(5, tab.Panels.SelectMany(p => p.Source.Items).OfType<RibbonButton>().Count());
            object bar = ComLate.Get(AcadLt.Com.AcadApplication.Instance, "MenuBar");
            int count = (int)ComLate.Get(bar, "Count");
            Assert.Contains(Enumerable.Range(0, count), i => (string)ComLate.Get(ComLate.Item(bar, i), "Name") == "迪速批量打印");
        }

        [Theory]
        [InlineData("JALVONIAABOUT", "AboutForm")]
        [InlineData("_JALVONIAABOUT", "AboutForm")]
        [InlineData("DS_JALVONIAABOUT", "AboutForm")]
        [InlineData("_DS_JALVONIAREG", "RegisterForm")]
        public void TypedNamesReachTheirDialog(string typed, string form)
        {
            // The assertions expect each shown entry to start with the form name and a colon.
            var shown = TestHost.Dialogs(() => Host.Execute(typed));
            Assert.Single(shown);
            Assert.StartsWith(form + ":", shown[0]);
        }

        [Theory]
        [InlineData("关于", "AboutForm")]
        [InlineData("注册", "RegisterForm")]
        public void RibbonButtonsReachTheirDialog(string text, string form)
        {
            RibbonButton button = ComponentManager.Ribbon.Tabs.SelectMany(t => t.Panels).SelectMany(p => p.Source.Items)
                .OfType<RibbonButton>().First(b => b.Text == text);
            // The button is passed as the parameter, the way the host window calls Execute on a
            // click.
            var shown = TestHost.Dialogs(() => button.CommandHandler.Execute(button));
            Assert.Single(shown);
            Assert.StartsWith(form + ":", shown[0]);
        }

        [Fact]
        public void GuardedCommandRefusesWithoutRegistration()
        {
            string written = null;
            // Written is nested inside Dialogs so that the text written and the dialogs shown by
            // one command run are both captured.
            var shown = TestHost.Dialogs(() => written = TestHost.Written(() => Host.Execute("_JALVONIA")));
            Assert.False(LicenseService.AllowUse);
            Assert.Contains(LicenseService.StatusText(), written);
            // With no MainForm entry, the command is shown to have stopped before opening its main
            // window.
            Assert.DoesNotContain(shown, s => s.StartsWith("MainForm"));
        }

        [Fact]
        public void RegisterRefusesEmptyAndWrongCodesWithTheirReason()
        {
            using (var form = new JalvoNia.UI.RegisterForm())
            {
                bool ok = true;
                form.Code = "";
                Assert.Single(TestHost.Dialogs(() => ok = form.DoRegister()));
                Assert.False(ok);
                Assert.Contains("注册码为空", form.ResultText);
                // Unlike the empty code, this is non-empty Base64 text, so the form must refuse it
                // with a different reason.
                form.Code = System.Convert.ToBase64String(new byte[256]);
                Assert.Single(TestHost.Dialogs(() => ok = form.DoRegister()));
                Assert.False(ok);
                Assert.Contains("注册码无效", form.ResultText);
            }
            // Neither failed attempt may switch use on.
            Assert.False(LicenseService.AllowUse);
        }

        [Theory]
        [InlineData("acadlt", 25, "仅适用于")]
        [InlineData("acad", 26, "LT 2027 专用")]
        public void VersionGateRefusesOtherHostsAndThenNoCommandRuns(string program, int major, string reason)
        {
            // Host.Program and Host.Version are static and shared with the other tests. They are
            // restored in finally, and Initialize is rerun so later tests see a supported host
            // again.
            string oldProgram = Host.Program;
            System.Version oldVersion = Host.Version;
            try
            {
                Host.Program = program;
                Host.Version = new System.Version(major, 0);
                new PluginApp().Initialize();
                Assert.False(PluginApp.Supported);
                Assert.Contains(reason, PluginApp.RefuseReason);
                string written = null;
                // Once the host is refused, even the about command opens no dialog and writes the
                // reason instead.
                var shown = TestHost.Dialogs(() => written = TestHost.Written(() => Host.Execute("JALVONIAABOUT")));
                Assert.Empty(shown);
                Assert.Contains(reason, written);
            }
            finally
            {
                Host.Program = oldProgram;
                Host.Version = oldVersion;
                new PluginApp().Initialize();
            }
            Assert.True(PluginApp.Supported);
        }
    }
}
