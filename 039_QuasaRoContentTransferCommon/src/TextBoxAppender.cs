/*
 * Sends each log4net event's rendered message, one per line, to a TextBox named TextBoxName. The
 * box must sit directly in the Controls of the open form named FormName. If either name is empty,
 * or the form or box is missing, the event is dropped without error and the lookup is retried on
 * the next event. The cached box is cleared when its form starts closing.
 */
using System;
using log4net.Appender;
using log4net.Core;
using System.Windows.Forms;

namespace QuasaRo.ContentTransfer.Common
{
    public class TextBoxAppender : AppenderSkeleton
    {
        private TextBox _textBox;

        public string FormName { get; set; }

        public string TextBoxName { get; set; }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (_textBox == null)
            {
                if (string.IsNullOrEmpty(FormName) || string.IsNullOrEmpty(TextBoxName))
                {
                    return;
                }
                var form = Application.OpenForms[FormName];
                if (form==null)
                {
                    return;
                }
                // Only the form's top-level controls are searched, and a control of another type
                // yields null through as.
                _textBox = form.Controls[TextBoxName] as TextBox;
                if (_textBox==null)
                {
                    return;
                }
                form.FormClosing += (s, e) => { _textBox = null; };
            }
            // A local copy keeps the check and the queued append on one instance even if
            // FormClosing clears the field in between.
            var textBox = _textBox;
            var message = loggingEvent.RenderedMessage + Environment.NewLine;
            if (textBox.InvokeRequired)
            {
                // The message is rendered on the logging thread, so the queued lambda captures
                // only a finished string.
                textBox.BeginInvoke((MethodInvoker)(() => textBox.AppendText(message)));
                return;
            }
            textBox.AppendText(message);
        }
    }
}
