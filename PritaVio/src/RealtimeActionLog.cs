/*
 * Shows a live, read-only grid of application-control events fetched from a local service over a
 * named pipe. A background worker polls the pipe every 500 ms, deserializes the JSON reply and
 * pushes each event onto a shared locked queue. A UI timer drains that queue on the UI thread,
 * filters events by account, derives the certificate and effective-action text, and adds one
 * DataTable row per event. Closing the form stops the timer and clears the capture flag, so the
 * worker leaves its loop and tells the service to end the queue.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using PritaVio.Properties;
using TorsaZa.Common.Helpers;
using TorsaZa.Common.Models;
using TorsaZa.Common.Constants;
using CALTADEX.Service.Logger;
using Newtonsoft.Json;

namespace PritaVio
{
    public partial class RealtimeActionLog : Form
    {
        /// <summary>
        /// Backing table for the grid; its column names must match the keys written in
        /// timerActionLog_Tick.
        /// </summary>
        private DataTable _unifiedAudit = new DataTable("ua");

        /// <summary>
        /// Read by the worker on each pass; set to false only in FormClosing, which ends polling
        /// after the current pass.
        /// </summary>
        bool _captureActions = true;
        /// <summary>
        /// Static, so every instance of this window shares it; it is the handoff between the worker
        /// thread and the UI timer, and every access is done under a lock on the queue itself.
        /// </summary>
        private static Queue<EvroRiaAction> RealtimeActionQueue = new Queue<EvroRiaAction>();
        /// <summary>
        /// Incremented in the RowsAdded handler and shown in the items-captured label.
        /// </summary>
        long _actionCount = 0;

        public RealtimeActionLog()
        {
            InitializeComponent();
        }

        private void RealtimeActionLog_Load(object sender, EventArgs e)
        {
            ImageHelper.LoadIcon((value) => Icon = value, Resources.trayicon);
            Text = RegistrySettings.BrandName + " Realtime Unified Audit";

            SetupRealtimeActionLogGrid();
            // The worker starts before the timer is enabled, so queued events are waiting when the
            // first tick drains them.
            bwServiceReader.RunWorkerAsync();
            timerActionLog.Enabled = true;
        }

        private void RealtimeActionLog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Disable the tick Timers
            timerActionLog.Enabled = false;
            // The worker sees this only after its current sleep and pipe call, so one more poll
            // can still happen after close.
            _captureActions = false;
        }

        private void SetupRealtimeActionLogGrid()
        {
            _unifiedAudit.Columns.Add("Date/Time");
            _unifiedAudit.Columns.Add("Details");
            _unifiedAudit.Columns.Add("Action Type");
            _unifiedAudit.Columns.Add("Policy Action");
            _unifiedAudit.Columns.Add("Effective Action");
            _unifiedAudit.Columns.Add("Hash");
            _unifiedAudit.Columns.Add("Username");
            _unifiedAudit.Columns.Add("Policy Name");
            _unifiedAudit.Columns.Add("Application Name");
            _unifiedAudit.Columns.Add("SHA256");
            _unifiedAudit.Columns.Add("Process");
            _unifiedAudit.Columns.Add("Created By Process");
            _unifiedAudit.Columns.Add("Size");
            _unifiedAudit.Columns.Add("Certificates");

            dgvRealtimeActionLog.DataSource = _unifiedAudit;
            // Column 0 is Date/Time and gets a wider minimum so the full timestamp stays readable.
            dgvRealtimeActionLog.Columns[0].MinimumWidth = 130;
            for (int i = 1; i < _unifiedAudit.Columns.Count; i++) {
                dgvRealtimeActionLog.Columns[i].MinimumWidth = 50;
            }
        }

        private void timerActionLog_Tick(object sender, EventArgs e)
        {
            // Runs on the UI thread, so rows are added to the bound table without cross-thread
            // access.
            while (RealtimeActionQueue.Count > 0) {
                EvroRiaAction action;
                lock (RealtimeActionQueue)
                {
                    action = RealtimeActionQueue.Dequeue();
                }
                if (action == null) {
                    // A null entry ends this tick; anything still queued is handled on the next
                    // tick.
                    return;
                }

                if (string.IsNullOrEmpty(action?.username) ||
                    !(action.username.IndexOf("NT AUTHORITY\\", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                      action.username.Equals(Environment.UserDomainName + "\\" + Environment.UserName, System.StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var certs = new StringBuilder();
                // Only execute, install and newprocess events get certificate text; all other
                // types show an empty Certificates cell.
                if (action.actionType == "execute" ||
                    action.actionType == "install" ||
                    action.actionType == "newprocess")
                {
                    foreach (var cert in action.certs)
                    {
                        if (cert.validCert)
                            certs.AppendLine(cert.subject);
                    }

                    // Invalid certificate subjects are listed only when no valid ones were found,
                    // so valid signers always take precedence.
                    if (certs.Length == 0)
                    {
                        foreach (var cert in action.certs)
                        {
                            if (!cert.validCert)
                            {
                                certs.AppendLine(cert.subject);
                            }
                        }
                    }
                }

                // An unknown action id falls back to PolicyAction.None instead of leaving a null.
                var actionResult = PolicyAction.Find(action.actionid) ?? PolicyAction.None;
                var effectiveAction = "";
                // Actions ranked above Permit are resolved by the monitor-only flag: monitor-only
                // shows Permit, otherwise Deny. Permit and lower show their own action.
                if(actionResult.Id > PolicyAction.Permit.Id)
                {
                    effectiveAction = action.monitorOnly ? PolicyAction.Permit.Action : PolicyAction.Deny.Action;
                }
                else
                {
                    effectiveAction = actionResult.Action;
                }

                var newRow = _unifiedAudit.NewRow();
                newRow["Date/Time"] = action.datetime;
                newRow["Details"] = action.fullpath;
                newRow["Action Type"] = action.actionType;
                newRow["Policy Action"] = actionResult.Name;
                newRow["Effective Action"] = effectiveAction;
                newRow["Hash"] = ExtensionMethods.IsEmptyHash(action.hash)? "": action.hash;
                newRow["Username"] = action.username;
                newRow["Policy Name"] = action.policyName;
                newRow["Application Name"] = action.applicationName;
                newRow["SHA256"] = ExtensionMethods.IsEmptySha256(action.sha256) ? "" : action.sha256;
                newRow["Process"] = action.processName;
                newRow["Created By Process"] = string.Join(",", action.installedBy);
                // A size of 0 is shown as a blank cell, not "0".
                newRow["Size"] = action.size == 0 ? "" : action.size.ToString();
                newRow["Certificates"] =  certs.ToString();
                _unifiedAudit.Rows.Add(newRow);
                lblItemsCaptured.Text = $"Items Captured: {_actionCount}";
            }
        }

        /// <summary>
        /// Each pass sends a GetRealtimeQueue request and reads a single JSON line holding a list
        /// of actions.
        /// </summary>
        private void bwServiceReader_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                // read the active realtime action queue until stop is called.
                while (_captureActions)
                {
                    Thread.Sleep(500);
                    List<EvroRiaAction> newActions = new List<EvroRiaAction>();
                    string actionsString = "";
                    using (NamedPipeClientStream pipeClient = new NamedPipeClientStream("EvroRiaGetRealtimeActionQueue"))
                    {
                        // Waits up to 5000 ms; a timeout throws into the outer catch, which ends
                        // the worker and skips the EndRealtimeQueue message.
                        pipeClient.Connect(5000);
                        StreamReader sr = new StreamReader(pipeClient);
                        StreamWriter sw = new StreamWriter(pipeClient);

                        sw.WriteLine("GetRealtimeQueue");
                        sw.Flush();
                        actionsString = sr.ReadLine();

                        pipeClient.Dispose();
                    }

                    newActions = JsonConvert.DeserializeObject<List<EvroRiaAction>>(actionsString);

                    // Realtime Queue uses UTC and needs to be in local
                    foreach (var action in newActions) {
                        action.datetime = action.datetime.ToLocalTime();
                        lock (RealtimeActionQueue)
                        {
                            RealtimeActionQueue.Enqueue(action);
                        }
                    }
                }

                // send message to stop action writes from service since there won't be a reader anymore.
                Thread.Sleep(500);
                // Opens a separate connection after the loop so the service stops buffering
                // actions for this reader.
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream("EvroRiaGetRealtimeActionQueue"))
                {
                    pipeClient.Connect(5000);
                    StreamReader sr = new StreamReader(pipeClient);
                    StreamWriter sw = new StreamWriter(pipeClient);

                    sw.WriteLine("EndRealtimeQueue");
                    sw.Flush();
                    var response = sr.ReadLine();

                    pipeClient.Dispose();
                }
            }
            catch(Exception ex)
            {
                // Any failure is logged and the worker ends, so the grid stops receiving new
                // events until the window is reopened.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Fires for each row the bound table adds, so the counter tracks rows shown.
        /// </summary>
        private void dgvRealtimeActionLog_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            _actionCount++;
            // When auto-scroll is on, it scrolls to the newest row; the RowCount check avoids
            // setting an index on an empty grid.
            if(cbxActiveScrolling.Checked && dgvRealtimeActionLog.RowCount > 0)
                dgvRealtimeActionLog.FirstDisplayedScrollingRowIndex = dgvRealtimeActionLog.RowCount - 1;
        }

        /// <summary>
        /// Turning auto-scroll on jumps straight to the last row instead of waiting for the next
        /// event.
        /// </summary>
        private void cbxActiveScrolling_CheckedChanged(object sender, EventArgs e)
        {
            if (cbxActiveScrolling.Checked && dgvRealtimeActionLog.RowCount > 0)
            {
                dgvRealtimeActionLog.FirstDisplayedScrollingRowIndex = dgvRealtimeActionLog.RowCount - 1;
            }
        }

        private void dgvRealtimeActionLog_SizeChanged(object sender, EventArgs e)
        {
            // Index of the last column, or -1 when the grid has no columns yet (before data
            // binding), which is then skipped.
            var cols = dgvRealtimeActionLog.Columns.Count - 1;
            if (cols < 0)
                return;

            // The last column fills the remaining width so the grid has no empty area on its
            // right.
            dgvRealtimeActionLog.Columns[cols].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }
    }
}
