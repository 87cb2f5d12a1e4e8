/*
 * Sends each log4net event's rendered message to a RichTextBox on an open Windows Forms form,
 * colouring it by level. The first event finds the control by walking RichTextBoxPath from
 * Application.OpenForms through nested Controls collections. It caches the control in _richTextBox
 * until that form starts closing, and the next event then looks it up again. Append does the
 * lookup and hands off to AppendColoredLogMessage, which moves the write onto the UI thread.
 */
using System;
using log4net.Appender;
using log4net.Core;
using System.Windows.Forms;
using System.Drawing;
using System.Configuration;

namespace QuasaRo.ContentTransfer.Common
{
    public class ColoredTextBoxAppender : AppenderSkeleton
    {
        /// <summary>
        /// Null until the first event resolves it, and set back to null by the form's FormClosing
        /// handler.
        /// </summary>
        private RichTextBox _richTextBox;

        /// <summary>
        /// Slash-separated, with the form name first and the target control last; if it is null or
        /// empty, events are dropped silently.
        /// </summary>
        public string RichTextBoxPath { get; set; }

        /// <summary>
        /// Applies only to the form lookup, and the constructor sets it to true.
        /// </summary>
        public bool ThrowIfNotFound { get; set; }

        public ColoredTextBoxAppender()
        {
            ThrowIfNotFound = true;
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (_richTextBox == null)
            {
                if (string.IsNullOrEmpty(RichTextBoxPath))
                {
                    return;
                }
                string[] RTbPath = RichTextBoxPath.Split('/');
                // A single segment such as "MainForm" names no control, so it is rejected.
                if (RTbPath.Length < 2)
                {
                    throw new ConfigurationErrorsException(
                        "RichTextBoxPath need to contain the path to the rich text box on the format FormName/path/to/richTextBoxControl");
                }
                var formName = RTbPath[0];
                Form form = Application.OpenForms[formName];
                if (form == null)
                {
                    if (ThrowIfNotFound)
                    {
                        throw new ConfigurationErrorsException("Form with name " + formName + " not found. Fix RichTextBoxPath " +
                                                               RichTextBoxPath);
                    }
                    return;
                }
                var controls = form.Controls;
                int i = 1;
                while (i < RTbPath.Length - 1)
                {
                    controls = controls[RTbPath[i++]].Controls;
                }
                _richTextBox = (RichTextBox)controls[RTbPath[i]];
                // Clearing the cache keeps later events away from the closing form's control; each
                // new lookup adds another handler.
                form.FormClosing += (s, e) => { _richTextBox = null; };
            }

            AppendColoredLogMessage(loggingEvent);
        }

        private delegate void AppendColoredLogMessageCallback(LoggingEvent e);

        private void AppendColoredLogMessage(LoggingEvent loggingEvent)
        {
            // Log events can arrive on worker threads; BeginInvoke queues the append on the UI thread
            // without waiting for it.
            if (_richTextBox.InvokeRequired)
            {
                // Captures the event's volatile data now, because the queued call reads it later
                // on the UI thread.
                loggingEvent.Fix = FixFlags.All;
                var callback = new AppendColoredLogMessageCallback(AppendColoredLogMessage);
                // Re-enters this method on the UI thread, where InvokeRequired is false.
                _richTextBox.BeginInvoke(callback, new object[] { loggingEvent });
            }
            else
            {
                // An empty selection at the end makes the colour and font set below apply to the
                // appended text.
                _richTextBox.SelectionStart = _richTextBox.TextLength;
                _richTextBox.SelectionLength = 0;

                // Levels other than these three keep the default formatting restored at the end of
                // the previous message.
                switch (loggingEvent.Level.Name)
                {
                    case "INFO":
                        _richTextBox.SelectionColor = Color.LightGreen;
                        break;
                    case "WARN":
                        _richTextBox.SelectionColor = Color.Orange;
                        break;
                    case "ERROR":
                        _richTextBox.SelectionFont = new Font(_richTextBox.Font, FontStyle.Bold);
                        _richTextBox.SelectionColor = Color.Red;
                        break;
                }

                _richTextBox.AppendText(loggingEvent.RenderedMessage + Environment.NewLine);

                // Restores the defaults so a bold red error does not carry over to the next
                // message.
                _richTextBox.SelectionColor = _richTextBox.ForeColor;
                _richTextBox.SelectionFont = _richTextBox.Font;
                _richTextBox.SelectionStart = _richTextBox.TextLength;
                _richTextBox.SelectionLength = 0;
                _richTextBox.ScrollToCaret();
            }
        }
    }
}
