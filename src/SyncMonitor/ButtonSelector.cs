/*
 * Restyles a set of buttons so only the one whose Name matches the active button looks selected,
 * with a bold font and background image, while the others get a plain style.
 */
using System.Drawing;

namespace SyncMonitor
{
    internal class ButtonSelector
    {
        public void SelectButton(Control.ControlCollection controls, NoFocusCueButton activeButton)
        {
            // Every control in the collection is cast to NoFocusCueButton, so any other control
            // type throws an InvalidCastException.
            foreach (NoFocusCueButton button in controls)
            {
                button.FlatAppearance.MouseOverBackColor = Color.OldLace;
                button.FlatAppearance.MouseDownBackColor = Color.OldLace;
                button.FlatAppearance.BorderSize = 0;

                if (button.Name == activeButton.Name)
                {
                    button.BackColor = Color.OldLace;
                    button.BackgroundImage = Resources.btnOptions;
                    button.Font = new Font("Microsoft Sans Serif", 9, FontStyle.Bold, GraphicsUnit.Point, 0);
                }
                else
                {
                    button.BackColor = Color.AliceBlue;
                    button.BackgroundImage = null;
                    button.Font = new Font("Microsoft Sans Serif", 9, FontStyle.Regular, GraphicsUnit.Point, 0);
                }
            }
        }
    }
}
