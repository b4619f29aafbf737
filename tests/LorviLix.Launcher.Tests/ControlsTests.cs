using System;
using System.Windows.Forms;
using Xunit;

namespace LorviLix.Launcher.Tests
{
    public sealed class ControlsTests
    {
        [Fact]
        public void FlatButton_RaisesClickOnlyWhileEnabled()
        {
            Helpers.OnUiThread(() =>
            {
                using (FlatButton button = new FlatButton())
                {
                    int clicks = 0;
                    button.Click += (s, e) => clicks++;
                    Helpers.Click(button);
                    button.Enabled = false;
                    Helpers.Click(button);
                    Assert.Equal(1, clicks);
                }
            });
        }

        [Fact]
        public void ToggleSwitch_FlipsOnClickAndRaisesCheckedChangedOnlyOnAChange()
        {
            Helpers.OnUiThread(() =>
            {
                using (ToggleSwitch toggle = new ToggleSwitch())
                {
                    int changes = 0;
                    toggle.CheckedChanged += (s, e) => changes++;
                    Helpers.Click(toggle);
                    Assert.True(toggle.Checked);
                    toggle.Checked = true;
                    toggle.Checked = false;
                    Assert.Equal(2, changes);
                }
            });
        }

        [Fact]
        public void Stepper_StepsWithItsArrowsAndStopsAtTheEnds()
        {
            Helpers.OnUiThread(() =>
            {
                using (Stepper stepper = new Stepper { Width = 300, Height = 30 })
                {
                    int changes = 0;
                    stepper.SelectedIndexChanged += (s, e) => changes++;
                    Assert.Null(stepper.SelectedItem);
                    stepper.Items.Add("a");
                    stepper.Items.Add("b");
                    stepper.SelectedIndex = 0;

                    Action<int> press = x => Helpers.Call(stepper, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, 15, 0));
                    press(5);
                    Assert.Equal("a", stepper.SelectedItem);
                    press(150);
                    press(295);
                    press(295);
                    Assert.Equal("b", stepper.SelectedItem);
                    Assert.Equal(2, changes);
                }
            });
        }
    }
}
