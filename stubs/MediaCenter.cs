// Stand-in for Windows Media Center's add-in API, which can't be had here: only what Alerts.cs uses.
// The host's pages and dialogs are lines on the console: navigation is printed, dialog choices are read from standard input.
using System;
using System.Collections;

namespace Microsoft.MediaCenter.AddIn
{
    public interface IAddInModule
    {
        void Initialize(IDictionary dictAppInfo, IDictionary dictEntryPoint);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public enum PageId
    {
        ExtensibilityURL
    }

    public class MediaExperience
    {
        public bool IsFullScreen { get; set; }
    }

    public class AddInHost
    {
        public HostControl HostControl { get; } = new HostControl();

        // null while no media plays
        public MediaExperience CurrentExperience { get; set; }
    }

    public class HostControl
    {
        const int FIRST_BUTTON = 100;

        public void NavigateToPage(PageId page, string url)
        {
            Console.WriteLine("NavigateToPage " + page + " " + url);
        }

        // Returns 100 for the first button, 101 for the next, and 0, no button's value, for any other answer.
        public int Dialog(string text, string caption, object[] buttons, int timeout, bool modal, object reserved1, object reserved2)
        {
            Console.WriteLine("Dialog: " + text);
            Console.WriteLine(caption);
            for (int i = 0; i < buttons.Length; i++)
            {
                Console.WriteLine("  " + (i + 1) + ") " + buttons[i]);
            }
            int choice;
            if (int.TryParse(Console.ReadLine(), out choice) && choice >= 1 && choice <= buttons.Length)
            {
                return FIRST_BUTTON + choice - 1;
            }
            return 0;
        }
    }
}
