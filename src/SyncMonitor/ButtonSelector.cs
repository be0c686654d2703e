using System.Drawing;

namespace SyncMonitor
{
    internal class ButtonSelector
    {
        public void SelectButton(Control.ControlCollection ControlCollection, NoFocusCueButton ButtonActive)
        {
            // Every control in the collection is cast to NoFocusCueButton, so any other control
            // type there throws InvalidCastException.
            foreach (NoFocusCueButton Button in ControlCollection)
            {
                // Hover and press colours equal the active colour so the highlight never flickers.
                Button.FlatAppearance.MouseOverBackColor = Color.OldLace;
                Button.FlatAppearance.MouseDownBackColor = Color.OldLace;
                Button.FlatAppearance.BorderSize = 0;

                // Buttons are matched by Name, so two buttons sharing a name would both show as
                // active.
                if (Button.Name == ButtonActive.Name)
                {
                    Button.BackColor = Color.OldLace;
                    Button.BackgroundImage = Resources.btnOptions;
                    Button.Font = new Font("Microsoft Sans Serif", 9, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
                }
                else
                {
                    Button.BackColor = Color.AliceBlue;
                    Button.BackgroundImage = null;
                    Button.Font = new Font("Microsoft Sans Serif", 9, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
                }
            }
        }
    }
}
