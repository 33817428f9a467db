/*
 * Builds and shows a modal dark-themed dialog in place of the standard message box. A static Show
 * or ShowCustom call constructs the form. The constructor measures the message, sizes the window
 * around it and adds one or two buttons through AddButton. ShowCustom then runs the form modally
 * and disposes it. The clicked button's DialogResult closes the dialog and is returned to the
 * caller. The icon's glyph and color come from two lookups on the MessageBoxIcon value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BraleVex
{
    // Hộp thoại thông báo theo tông tối của Launcher, thay cho MessageBox mặc định; trả về nút được bấm.
    public class DarkMessageBox : Form
    {
        private readonly Color BgColor = Color.FromArgb(14, 18, 26);
        private readonly Color AccentOrange = Color.FromArgb(234, 72, 40);
        private readonly Color TextPrimary = Color.FromArgb(240, 246, 252);
        private readonly Color BorderColor = Color.FromArgb(35, 45, 62);

        /// <summary>
        /// The layout has a fixed width: the message label spans x 74 to 464 and every button is
        /// right-aligned to x 464, so the 484-wide client area leaves a 20px margin on each side.
        /// </summary>
        private DarkMessageBox(string text, string caption, string yesText, string noText, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            this.Text = caption;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.BackColor = BgColor;
            this.ForeColor = TextPrimary;
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            Label lblIcon = new Label
            {
                Text = IconGlyph(icon),
                Location = new Point(18, 18),
                Size = new Size(44, 44),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 20f, FontStyle.Bold),
                ForeColor = IconColor(icon)
            };

            // The height is measured with word wrap at 380px, padded by 10 and never below 40. For
            // example, text measuring 34px high gives a 44px label that ends at y 68.
            Size textSize = TextRenderer.MeasureText(text, this.Font, new Size(380, 0), TextFormatFlags.WordBreak);
            Label lblText = new Label
            {
                Text = text,
                Location = new Point(74, 24),
                Size = new Size(390, Math.Max(40, textSize.Height + 10)),
                ForeColor = TextPrimary
            };

            // The 72px below the label holds a 20px gap, the 36px-high buttons and a 16px bottom
            // margin. With the label ending at 68, the client area is 140 high and the buttons
            // start at y 88.
            this.ClientSize = new Size(484, lblText.Bottom + 72);
            this.Controls.Add(lblIcon);
            this.Controls.Add(lblText);

            int top = lblText.Bottom + 20;
            if (buttons == MessageBoxButtons.YesNo)
            {
                // No is placed first against the right edge so that Yes can be positioned 10px to
                // its left. Enter triggers Yes and Escape triggers No.
                Button btnNo = AddButton(noText ?? "Không", DialogResult.No, 464, top, false);
                this.AcceptButton = AddButton(yesText ?? "Có", DialogResult.Yes, btnNo.Left - 10, top, true);
                this.CancelButton = btnNo;
            }
            else
            {
                // Every value other than YesNo, including OKCancel, shows a single OK button. It
                // is both the Enter and the Escape target, so Escape also returns OK.
                Button btnOk = AddButton("OK", DialogResult.OK, 464, top, true);
                this.AcceptButton = btnOk;
                this.CancelButton = btnOk;
            }
        }

        /// <summary>
        /// The width is the text width plus 28, with a minimum of 96. The primary button is bold,
        /// orange and borderless, and the other button gets a 1px border.
        /// </summary>
        private Button AddButton(string text, DialogResult result, int right, int top, bool primary)
        {
            int width = Math.Max(96, TextRenderer.MeasureText(text, this.Font).Width + 28);
            Button btn = new Button
            {
                Text = text,
                DialogResult = result,
                Location = new Point(right - width, top),
                Size = new Size(width, 36),
                Font = new Font("Segoe UI", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? AccentOrange : Color.FromArgb(32, 40, 55),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = primary ? 0 : 1;
            btn.FlatAppearance.BorderColor = BorderColor;
            this.Controls.Add(btn);
            return btn;
        }

        private static string IconGlyph(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return "✖";
                case MessageBoxIcon.Warning: return "⚠";
                case MessageBoxIcon.Question: return "?";
                case MessageBoxIcon.Information: return "ℹ";
                // None, and any value without a case, gets no glyph.
                default: return "";
            }
        }

        private static Color IconColor(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return Color.FromArgb(234, 72, 40);
                case MessageBoxIcon.Warning: return Color.FromArgb(255, 176, 32);
                case MessageBoxIcon.Question: return Color.FromArgb(88, 166, 255);
                default: return Color.FromArgb(0, 210, 196);
            }
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return ShowCustom(null, text, caption, null, null, buttons, icon);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return ShowCustom(owner, text, caption, null, null, buttons, icon);
        }

        public static DialogResult ShowCustom(IWin32Window owner, string text, string caption, string yesText, string noText, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // The using block disposes the form after ShowDialog returns, because a modal form is
            // hidden rather than disposed when it closes.
            using (DarkMessageBox box = new DarkMessageBox(text, caption, yesText, noText, buttons, icon))
            {
                // Without an owner, CenterParent has no parent to center on, so the dialog is
                // centered on the screen instead.
                if (owner == null) box.StartPosition = FormStartPosition.CenterScreen;
                return box.ShowDialog(owner);
            }
        }
    }
}
