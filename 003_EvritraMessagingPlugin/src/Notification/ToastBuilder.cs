using Evritra.MessagingPlugin.DigestHandler;
using PluginUtilities;
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Message = Evritra.MessagingPlugin.DigestHandler.Message;

namespace Evritra.MessagingPlugin.Notification
{
    /// <summary>
    /// The popup window of a popup message: the variant's title, text and two buttons. A button
    /// click or the user closing the window sets _userAction and closes it; HideMessage closes it
    /// from any thread; when the variant's expiration passes it closes itself with no action.
    /// </summary>
    public class ToastBuilder : Form
    {
        public enum UserAction
        {
            None,
            FristButtonClicked,
            SecondButtonClicked,
            Hide
        }

        public string firstButtonId = string.Empty;
        public string secondButtonId = string.Empty;
        public UserAction _userAction = UserAction.None;

        private readonly ManualResetEvent _actionResponseEvent;
        private readonly Label _titleLabel = new Label();
        private readonly Label _textLabel = new Label();
        private readonly Button _firstButton = new Button();
        private readonly Button _secondButton = new Button();
        private readonly System.Windows.Forms.Timer _expirationTimer = new System.Windows.Forms.Timer();
        private bool _expired;
        private volatile bool _hideRequested;

        public ToastBuilder(ManualResetEvent actionResponseEvent)
        {
            _actionResponseEvent = actionResponseEvent;

            Text = "Evritra";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 220);
            BackColor = Color.White;

            _titleLabel.Font = new Font(Font.FontFamily, 13f, FontStyle.Bold);
            _titleLabel.SetBounds(20, 16, 400, 30);
            _textLabel.SetBounds(20, 54, 400, 100);

            _firstButton.Click += (sender, e) => CloseWith(UserAction.FristButtonClicked);
            _secondButton.Click += (sender, e) => CloseWith(UserAction.SecondButtonClicked);
            _expirationTimer.Tick += (sender, e) =>
            {
                _expirationTimer.Stop();
                _expired = true;
                PluginHostSingleton.LogDebug("popup expired", "ToastBuilder");
                Close();
            };
            Shown += (sender, e) =>
            {
                // A hide asked for before the window was up closes it at once.
                if (_hideRequested)
                {
                    CloseWith(UserAction.Hide);
                }
                else
                {
                    _expirationTimer.Start();
                }
            };
            FormClosing += (sender, e) =>
            {
                _expirationTimer.Stop();
                // Closed by the user (title bar, Alt+F4): that is a hide.
                if (_userAction == UserAction.None && !_expired)
                {
                    _userAction = UserAction.Hide;
                }
            };

            Controls.AddRange(new Control[] { _titleLabel, _textLabel, _firstButton, _secondButton });
        }

        /// <summary>
        /// Fills the window from the message's visual variant of that id: its title, text, button
        /// texts and actions, and its expiration (60 s when it has none).
        /// </summary>
        public void populateTemplateData(Message message, string data, string variantId)
        {
            VisualVariant variant = message.GetVisualVariant(variantId);
            _titleLabel.Text = variant.Title;
            _textLabel.Text = variant.Text;
            _firstButton.Text = variant.Button1Text;
            _secondButton.Text = variant.Button2Text;
            _firstButton.Visible = !string.IsNullOrEmpty(variant.Button1Text);
            _secondButton.Visible = !string.IsNullOrEmpty(variant.Button2Text);
            firstButtonId = variant.Button1Action;
            secondButtonId = variant.Button2Action;
            // The buttons sit at the bottom right, the first to the left of the second, each as
            // wide as its text.
            int right = ClientSize.Width - 20;
            foreach (var button in new[] { _secondButton, _firstButton })
            {
                int width = Math.Max(105, TextRenderer.MeasureText(button.Text, button.Font).Width + 24);
                button.SetBounds(right - width, 170, width, 32);
                right = string.IsNullOrEmpty(button.Text) ? right : button.Left - 10;
            }

            TimeSpan expiration = Utils.Utils.TryConvertToTimeSpan(variant.Expiration, TimeSpan.FromSeconds(60), "expirationFromDigest");
            _expirationTimer.Interval = (int)Math.Max(1, Math.Min(int.MaxValue, expiration.TotalMilliseconds));
            PluginHostSingleton.LogDebug($"popup {message.Id} variant {variantId}: '{variant.Title}', buttons '{variant.Button1Text}'/'{variant.Button2Text}', expires in {expiration}", nameof(populateTemplateData));
        }

        /// <summary>
        /// Closes the window as hidden; safe from any thread, also before the window is shown.
        /// </summary>
        public void HideMessage()
        {
            _hideRequested = true;
            try
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(() => CloseWith(UserAction.Hide)));
                }
            }
            catch (InvalidOperationException)
            {
                // The window is already gone.
            }
        }

        private void CloseWith(UserAction action)
        {
            if (_userAction == UserAction.None)
            {
                _userAction = action;
            }
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _expirationTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
