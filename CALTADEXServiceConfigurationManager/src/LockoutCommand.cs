/*
 * Handles a lockout action command by declaring the Windows LockWorkStation entry point and
 * exposing ProcessActionCommand, which returns true for any action type ID passed in.
 */
using System;
using System.Runtime.InteropServices;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager
{
    public class LockoutCommand : ITWActionRepository
    {
        /// <summary>
        /// LockWorkStation asks Windows to lock the interactive session and returns false if the
        /// request cannot be started.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool LockWorkStation();

        public ITWAction ActionCommand { get; set; }


        public bool ProcessActionCommand(int serviceActionTypeID)
        {
            bool bRet = false;
            try
            {
                bRet = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bRet = false;
            }
            return bRet;
        }


    }
}
