// Stand-in for Windows Media Center's shell: it loads the ISDBMail add-in, shows the page on
// Media Center's screen as text after every step and presses what the user types, one line a press.
using ISDBMail;
using Microsoft.MediaCenter.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;

static class Program
{
    static ISDBMail.Application Application
    {
        get { return (ISDBMail.Application)Screen.Properties["Application"]; }
    }

    static bool OnMenu
    {
        get { return Screen.Source.EndsWith("/Menu"); }
    }

    static void Main()
    {
        MyAddIn addIn = new MyAddIn();
        // The stub hands Initialize two empty dictionaries, while Media Center fills them with
        // details of the registered application and entry point.
        addIn.Initialize(new Dictionary<string, object>(), new Dictionary<string, object>());
        addIn.Launch(new AddInHost());
        Show();
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            Press(line.Trim());
            Show();
        }
        addIn.Uninitialize();
    }

    static void Show()
    {
        ISDBMail.Application app = Application;
        Console.WriteLine();
        if (OnMenu)
        {
            Console.WriteLine("== {0} {1} {2}", app.MainTitleLabel, app.CardIds, Information.ProgramVersion);
            Console.WriteLine("   {0} | {1}", app.DateLabel, app.TitleLabel);
            for (int i = 0; i < app.MailList.Count; i++)
                Console.WriteLine("{0,2} {1} | {2}", i + 1, ((MailItem)app.MailList[i]).Date, ((MailItem)app.MailList[i]).Title);
            if (app.NoMail)
                Console.WriteLine(app.NoMailMessage);
            Console.WriteLine("{0}/{1}  (a mail's number opens it; quit)", app.CurrentMailIndex, app.MailList.Count);
        }
        else
        {
            // The page has no date of its own: it is that of the listed mail with the shown body.
            string date = app.MailList.Cast<MailItem>().Where(m => m.Body == app.SelectedBody).Select(m => m.Date).FirstOrDefault();
            Console.WriteLine("== {0}: {1}", app.TitleLabel, app.SelectedTitle);
            Console.WriteLine("   {0}: {1}", app.DateLabel, date);
            Console.WriteLine(app.SelectedBody);
            Console.WriteLine("[{0}] [{1}]  (delete; back; quit)", app.DeleteLabel, app.CancelLabel);
        }
    }

    static void Press(string input)
    {
        ISDBMail.Application app = Application;
        int number;
        if (OnMenu && int.TryParse(input, out number) && number >= 1 && number <= app.MailList.Count)
        {
            app.CurrentMailIndex = number - 1;
            ((MailItem)app.MailList[number - 1]).Select();
        }
        else if (!OnMenu && input == "delete")
            app.DeleteMail();
        else if (!OnMenu && input == "back")
            ((HistoryOrientedPageSession)Screen.Properties["Session"]).BackPage();
        else
            Console.WriteLine("No such mail or command here: " + input);
    }
}
