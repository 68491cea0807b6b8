// Stand-in for the outside UI-controls library that holds MessageBox; only what src/ calls.
namespace Siemens.Automation.UI.Controls
{
    public enum MessageBoxButtons
    {
        OK = System.Windows.Forms.MessageBoxButtons.OK
    }

    public enum MessageBoxIcon
    {
        Error = System.Windows.Forms.MessageBoxIcon.Error
    }

    public class MessageBoxArguments
    {
        public string CoreText { get; set; }
        public MessageBoxButtons MessageBoxButtons { get; set; }
        public MessageBoxIcon MessageBoxIcon { get; set; }
    }

    public static class MessageBox
    {
        public static void Show(MessageBoxArguments arguments)
        {
            System.Windows.Forms.MessageBox.Show(arguments.CoreText, string.Empty,
                (System.Windows.Forms.MessageBoxButtons)arguments.MessageBoxButtons,
                (System.Windows.Forms.MessageBoxIcon)arguments.MessageBoxIcon);
        }
    }
}
