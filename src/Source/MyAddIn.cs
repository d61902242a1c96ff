/*
 * Media Center entry point. Each Launch creates a new page session and Application model, then
 * opens the menu, which loads the mail first. Initialize and Uninitialize do nothing.
 */
using Microsoft.MediaCenter.Hosting;
using System;
using System.Collections.Generic;

namespace ISDBMail
{
    public class MyAddIn : IAddInModule, IAddInEntryPoint
    {
        static HistoryOrientedPageSession s_session;

        #region IAddInModule Members

        public void Initialize(Dictionary<String, Object> appInfo, Dictionary<String, Object> entryPointInfo)
        {
        }

        public void Uninitialize()
        {
        }

        #endregion

        #region IAddInEntryPoint Members

        public void Launch(AddInHost host)
        {
            s_session = new HistoryOrientedPageSession();
            ISDBMail.Application app = new Application(s_session, host);
            app.GoToMenu();
        }
        #endregion
    }
}
