// Stand-in for Windows Media Center (Microsoft.MediaCenter): its dialog on the console.
using System;
using System.Collections;
using System.IO;

namespace Microsoft.MediaCenter
{
    public enum DialogButtons { Yes, No }

    public enum DialogResult { Yes, No }

    public delegate void DialogClosedCallback(DialogResult dialogResult);

    public class MediaCenterEnvironment
    {
        /// <summary> Shows the dialog on the console and reads the button the user types. </summary>
        public DialogResult Dialog(string text, string caption, IEnumerable buttons, int timeout, bool isModal, string imagePath, DialogClosedCallback callback)
        {
            // Unlike Media Center, which draws the dialog on screen and can close it after the
            // timeout, this stub ignores timeout, isModal and imagePath and waits on console
            // input.
            Console.WriteLine("[{0}] {1}", caption, text);
            foreach (object button in buttons)
                Console.Write("[{0}] ", button);
            Console.WriteLine();
            string answer;
            while ((answer = Console.ReadLine()) != null)
            {
                foreach (object button in buttons)
                {
                    if (string.Equals(answer.Trim(), button.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        DialogResult result = (DialogResult)Enum.Parse(typeof(DialogResult), button.ToString());
                        callback?.Invoke(result);
                        return result;
                    }
                }
                Console.WriteLine("Type one of the buttons.");
            }
            throw new EndOfStreamException("The dialog got no answer.");
        }
    }
}
