// Stand-in for Windows Media Center (Microsoft.MediaCenter.UI): only what ISDBMail calls.
using System.Collections;
using System.ComponentModel;

namespace Microsoft.MediaCenter.UI
{
    public class ModelItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void FirePropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }

    /// <summary>
    /// Raises no list-change notifications, unlike Media Center's.
    /// </summary>
    public class ArrayListDataSet : ArrayList
    {
    }
}
