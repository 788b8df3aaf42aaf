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
        public void TheWindowShowsThePostedTemperature()
        {
            using (var form = new MainForm())
            {
                form.dispatcher.sensor->cur_measure_copy = -125;
                form.dispatcher.SendFormCommand(FormCommand.fcFillCurTemperature);
                typeof(MainForm).GetMethod("OnTimerTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, null });
                var label = (Label)typeof(MainForm).GetField("lblTemperature", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Assert.Equal((-12.5).ToString("0.0") + " °C", label.Text);
                StandIn.Stop(form.dispatcher);
            }
        }
    }
}
