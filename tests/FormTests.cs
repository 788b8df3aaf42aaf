/*
 * Drives the main window in-process: a raw temperature put into the dispatcher's sensor copy and a
 * posted fill command must show in the label, and closing the form must stop and release the
 * dispatcher.
 */
using System.Reflection;
using System.Windows.Forms;
using MainThread;
using TSensor;
using Xunit;

namespace Configurator.Tests
{
    public unsafe class FormTests
    {
        [Fact]
        public void TheWindowShowsThePostedTemperatureAndShutsTheDispatcherDownOnClose()
        {
            using (var form = new MainForm())
            {
                form.Show();
                form.dispatcher.sensor->cur_measure_copy = -125;
                form.dispatcher.SendFormCommand(FormCommand.fcFillCurTemperature);
                // Calling the private timer handler directly drains the posted command now instead
                // of waiting for the timer.
                typeof(MainForm).GetMethod("OnTimerTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, null });
                var label = (Label)typeof(MainForm).GetField("lblTemperature", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // The raw value is in tenths of a degree, so -125 shows as -12.5, formatted with
                // the current culture.
                Assert.Equal((-12.5).ToString("0.0") + " °C", label.Text);
                form.Close();
                Assert.False(form.dispatcher.self.IsAlive);
                Assert.False(form.dispatcher.Inited());
            }
        }
    }
}
