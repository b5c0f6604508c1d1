using System;

namespace ERP.UI.Framework
{
    /// <summary>
    /// A link of the side menu. It is enabled while its EnabledFunction allows it (a link without
    /// one is always enabled); IsActive marks the link of the page shown.
    /// </summary>
    public class MenuLinkItem : LinkItem
    {
        private bool _isActive;

        /// <summary>
        /// The Material icon name of the link.
        /// </summary>
        public string KindName { get; set; }

        public Func<bool> EnabledFunction { get; set; }

        public bool Enabled
        {
            get { return EnabledFunction == null || EnabledFunction(); }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                OnPropertyChanged("IsActive");
            }
        }
    }
}
