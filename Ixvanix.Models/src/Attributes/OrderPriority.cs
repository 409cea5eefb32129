using System;

namespace Ixvanix.Models.Attributes
{
    /// <summary>
    /// Attribute to set an element priority in an order
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class OrderPriority : Attribute
    {
        /// <summary>
        /// Gets set a priority of an attributed object
        /// </summary>
        public int Priority
        {
            // Read-only. The priority is fixed by the attribute's constructor argument.
            get { return priority; }
        }
        private int priority;

        /// <summary>
        /// Inits a new object of OrderPriorityAttribute
        /// </summary>
        public OrderPriority(int priority = 1000)
        {
            // Classes that give no priority all get 1000.
            SetPriority(priority);
        }

        #region Methods

        private void SetPriority(int priority)
        {
            this.priority = priority;
        }

        #endregion
    }
}
