/*
 * Drives MainForm's start with no config file on a real message loop, then checks what the
 * dialog's OK and Exit buttons leave behind. RunFirstStart runs the form on its own STA thread,
 * where a WinForms timer finds the visible SettingsForm and hands it to the test's action. The
 * main window closes itself once shown, so Application.Run returns and the thread ends. The tests
 * then read private fields through reflection and check the saved file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Selvaren.Configuration;
using Xunit;

namespace Selvaren.Tests
{
    /// <summary>
    /// The program's start without a config file: MainForm opens the first-run settings dialog on
    /// a real window (run under xvfb-run where there is no display).
    /// </summary>
    public class FirstRunTests
    {
        /// <summary>
        /// If no such field exists, GetField returns null and this helper throws
        /// NullReferenceException.
        /// </summary>
        private static T Field<T>(object form, string name) =>
            (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Starts MainForm on its own UI thread; act gets the settings dialog once it shows. The
        /// main window is closed as soon as it shows; returns it after the program ends.
        /// </summary>
        private static MainForm RunFirstStart(Action<SettingsForm> act)
        {
            // Removes any file left by another test, so MainForm sees a first run.
            File.Delete(SelvarenConfigurationManager.GetConfigFilePath());
            // Any exception on the UI thread is stored here and checked with Assert.Null after
            // Join, so it fails the test from the test's own thread.
            Exception failure = null;
            MainForm main = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // The timer ticks on the UI thread, so act may touch the dialog's controls
                    // directly. The timer stops at the first visible SettingsForm, so act runs
                    // only once.
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (s, e) =>
                    {
                        var settings = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault(f => f.Visible);
                        if (settings == null) return;
                        timer.Stop();
                        act(settings);
                    };
                    timer.Start();
                    main = new MainForm();
                    main.Shown += (s, e) => main.Close();
                    Application.Run(main);
                }
                catch (Exception ex) { failure = ex; }
            });
            // WinForms windows and their message loop need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The 30-second bound turns a message loop that never ends into a test failure, not a
            // hang.
            Assert.True(thread.Join(30000), "the program did not end");
            Assert.Null(failure);
            return main;
        }

        [Fact]
        public void First_run_saves_the_settings_and_opens_the_main_window()
        {
            var expected = TestSupport.Config();
            try
            {
                var main = RunFirstStart(settings =>
                {
                    // The first-run dialog is expected to have no title-bar control box.
                    Assert.False(settings.ControlBox);
                    Field<TextBox>(settings, "txtServerBaseUrl").Text = "http://127.0.0.1:9";
                    Field<TextBox>(settings, "txtEquipmentId").Text = expected.EquipmentId;
                    Field<TextBox>(settings, "txtAnalyzerListenPort").Text = expected.AnalyzerListenPort.ToString();
                    Field<Button>(settings, "btnOK").PerformClick();
                });

                // A non-null _services shows that after OK the main window went on to build its
                // services. The saved file must then hold the entered port and the host 127.0.0.1.
                Assert.NotNull(Field<object>(main, "_services"));
                var saved = SelvarenConfigurationManager.LoadConfiguration();
                Assert.Equal(expected.AnalyzerListenPort, saved.AnalyzerListenPort);
                Assert.Equal("127.0.0.1", saved.AdapterHost);
            }
            finally
            {
                File.Delete(SelvarenConfigurationManager.GetConfigFilePath());
            }
        }

        [Fact]
        public void First_run_exit_ends_the_program_without_a_config()
        {
            var main = RunFirstStart(settings => Field<Button>(settings, "btnCancel").PerformClick());

            // After Exit, the services are never built and no config file is written.
            Assert.Null(Field<object>(main, "_services"));
            Assert.False(SelvarenConfigurationManager.ConfigFileExists());
        }
    }
}
