/*
 * Declares paired show and hide events for a page's menu and its side panel.
 */
using System;

namespace ValroVan
{
    public interface IPageWithMenus
    {
        event EventHandler OnShowMenu;
        event EventHandler OnHideMenu;

        event EventHandler OnShowSidePanel;
        event EventHandler OnHideSidePanel;

    }
}
