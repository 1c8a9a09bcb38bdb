/*
 * A tab control whose tab headers are hidden at run time. It answers the adjust-rectangle message
 * itself, so the pages fill the whole control. In the designer the message reaches the base
 * control, so the tabs stay visible for editing.
 */
using System;
using System.Windows.Forms;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    /// <summary>
    /// TabControl that hides its tab headers
    /// </summary>
    class HiddenTabControl : TabControl
    {
        #region Win32 API Constants

        //Constants from the Platform SDK. 
        protected const int TCM_FIRST = 0x1300;
        protected const int TCM_ADJUSTRECT = (TCM_FIRST + 40);
        #endregion Win32 API Constants

        /// <summary>
        /// Returning 1 without calling the base handler leaves the rectangle unchanged, so no space
        /// is reserved for the header strip.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // check for the adjust rect
            if ((m.Msg == TCM_ADJUSTRECT) && !this.DesignMode)
            {
                // this causes the tab pages to lie about their true size... Pretend
                //   that TCM_ADJUSTRECT returned success
            m.Result = new IntPtr(1);
            }
            else
            {
                base.WndProc(ref m);
            }
        }
            } // HiddenTabControl
} // namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
