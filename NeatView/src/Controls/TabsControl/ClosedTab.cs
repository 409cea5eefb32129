using System;

namespace NeatView.Controls.TabsControl
{
    /// <summary>
    /// What is kept of a closed tab so it can be listed and reopened; Key identifies the same tab
    /// closed twice.
    /// </summary>
    public class ClosedTab
    {
        public ClosedTab(string title, Func<object> createIcon, Action reopen, string key)
        {
            Title = title;
            CreateIcon = createIcon;
            Reopen = reopen;
            Key = key;
        }

        public string Title { get; }

        public Func<object> CreateIcon { get; }

        public Action Reopen { get; }

        public string Key { get; }
    }

    /// <summary>
    /// A tab view model that can describe itself for reopening; null means it is not reopenable.
    /// </summary>
    public interface IReopenableTab
    {
        ClosedTab DescribeForReopen();
    }
}
