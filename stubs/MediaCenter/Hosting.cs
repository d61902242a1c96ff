// Stand-in for Windows Media Center (Microsoft.MediaCenter.Hosting): the add-in's host and its one screen.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;

namespace Microsoft.MediaCenter.Hosting
{
    public interface IAddInModule
    {
        void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public class AddInHost
    {
        public MediaCenterEnvironment MediaCenterEnvironment { get; } = new MediaCenterEnvironment();
    }

    /// <summary> The page on Media Center's one screen: its source and the properties handed to it. </summary>
    public static class Screen
    {
        public static string Source { get; internal set; }
        public static IDictionary<string, object> Properties { get; internal set; }
    }

    public class HistoryOrientedPageSession
    {
        readonly Stack<KeyValuePair<string, IDictionary<string, object>>> history = new Stack<KeyValuePair<string, IDictionary<string, object>>>();

        /// <summary> Opens a page from resx://Assembly/BaseName/Name; throws when it is missing or not well-formed. </summary>
        public void GoToPage(string source, IDictionary<string, object> uiProperties)
        {
            string[] parts = source.Substring("resx://".Length).Split('/');
            byte[] page = new ResourceManager(parts[1], Assembly.Load(parts[0])).GetObject(parts[2]) as byte[];
            if (page == null)
                throw new MissingManifestResourceException("No page " + source);
            new XmlDocument().Load(new MemoryStream(page));
            history.Push(new KeyValuePair<string, IDictionary<string, object>>(source, uiProperties));
            Show();
        }

        /// <summary> Shows the page before the current one again. </summary>
        public void BackPage()
        {
            if (history.Count > 1)
                history.Pop();
            Show();
        }

        void Show()
        {
            Screen.Source = history.Peek().Key;
            Screen.Properties = history.Peek().Value;
        }
    }
}
