using ERP.Service.Framework;
using System;
using System.Windows.Input;

namespace ERP.UI.Framework
{
    /// <summary>
    /// A link of the shell: a label and the action that opens its page. The action gets the link
    /// itself, so it can mark the link as selected.
    /// </summary>
    public class LinkItem : ModelBase
    {
        private ICommand _openLinkCommand;

        public string ButtonLabel { get; set; }

        public string ButtonTooltip { get; set; }

        public Action<LinkItem> OpenLinkAction { get; set; }

        public ICommand OpenLinkCommand
        {
            get
            {
                if (_openLinkCommand == null)
                {
                    _openLinkCommand = new RelayCommand(p =>
                    {
                        if (OpenLinkAction != null)
                        {
                            OpenLinkAction(this);
                        }
                    });
                }
                return _openLinkCommand;
            }
        }
    }
}
