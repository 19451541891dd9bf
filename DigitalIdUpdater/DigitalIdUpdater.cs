/*
 * Once the window is shown, runs one full update: it checks the prerequisites, lists the user's
 * certificates, renews those flagged RenewalNeeded through GetNewDigitalId on a worker thread,
 * then reloads and removes those flagged ReadyToBeRemoved, and lists them a last time. Both batch
 * jobs go through ProcessCertificates, which counts each certificate as passed or failed in one
 * ProgressReport and reports it after every certificate. The Certificates field is replaced on
 * every load, and each step selects its work from that field, so each step sees the store as the
 * previous step left it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using DigitalId.Common;
using DigitalId.CSRGenerator;

namespace DigitalIdUpdater
{
    /// <summary>
    /// The updater's window. Once shown it checks the prerequisites, replaces the certificates that need it and
    /// removes the old ones, listing the certificates before and after each step.
    /// </summary>
    public partial class DigitalIdUpdater : Form
    {
        /// <summary>
        /// Its CertificateStore is handed to GetNewDigitalId in the constructor, so listing,
        /// renewing and removing all work on the same store object.
        /// </summary>
        private readonly CertificateStoreHelper CertificateStoreHelper;
        private readonly GetNewDigitalId GetNewDigitalId;
        private readonly string LogFolder;
        /// <summary>
        /// Replaced by every LoadCertificates call. After a failed load it is an empty list, so the
        /// step that follows finds nothing to do.
        /// </summary>
        private List<CertificateWithRenewalDetail> Certificates = new List<CertificateWithRenewalDetail>();

        public DigitalIdUpdater()
        {
            // Must come first: it creates the controls used below and wires the Shown event that
            // starts the work.
            InitializeComponent();
            Text = Localization.GetString("ReplacingCertificates");

            // The same ProviderCertIssuedBy value goes to both the store helper and
            // GetNewDigitalId.
            var providerCertIssuedBy = ICDConfigurationManager.GetValueFromSection("DigitalId", "ProviderCertIssuedBy");
            CertificateStoreHelper = new CertificateStoreHelper("My", StoreLocation.CurrentUser, providerCertIssuedBy, Program.Logger);
            // Guid.Parse throws when InstallationId is not a GUID, so the form then can't be
            // constructed at all.
            GetNewDigitalId = new GetNewDigitalId(
                Guid.Parse(ICDConfigurationManager.GetValueFromSection("DigitalId", "InstallationId")),
                ICDConfigurationManager.GetValueFromSection("DigitalId", "DigitalIdWebServiceUrl"),
                providerCertIssuedBy,
                Program.Logger,
                CertificateStoreHelper.CertificateStore);
            // Only used to fill the failure messages in ShowResult.
            LogFolder = ICDConfigurationManager.GetValueFromSection("Log", "LogFolder");
        }

        #region form events
        /// <summary>
        /// Runs the updater's steps in order; the window then stays open with the final statuses.
        /// </summary>
        private async void DigitalIdUpdater_Shown(object sender, EventArgs e)
        {
            // Missing prerequisites only produce a warning. The replacement and removal steps
            // still run afterwards.
            if (!PrerequisitesInstalled())
                ShowMessage(Localization.GetString("ICAOrCCDWSIsNotInstalled"), "Warning", MessageBoxIcon.Warning);

            // Created here on the UI thread, so reports sent from the Task.Run workers call
            // ShowProgress back on the UI thread, where the ProgressBar may be touched.
            var progress = new Progress<ProgressReport>(ShowProgress);
            LoadCertificates();
            StatusLabel.Text = Localization.GetString("CertificatesReplaced");
            // ToList takes a snapshot, so the worker's list is not affected when a later
            // LoadCertificates replaces Certificates.
            var certificatesToReplace = Certificates.Where(c => c.RenewalNeeded).ToList();
            if (!certificatesToReplace.Any())
            {
                // This also appears after a failed first load, because the load leaves
                // Certificates empty and the error box is followed by this one.
                ShowMessage(Localization.GetString("NoCertificatesFound"), "Information", MessageBoxIcon.Information);
            }
            else
            {
                // The work runs off the UI thread. The await resumes on the UI thread, which lets
                // ShowResult show its message box.
                var report = await Task.Run(() => ReplaceCertificates(certificatesToReplace, progress));
                ShowResult(report, "CertificatesReplacedSuccessfully", "ReplacingCertificatesFailed");
            }

            // Reloads so that the ReadyToBeRemoved flags describe the store as the replacement
            // step left it.
            LoadCertificates();
            var certificatesToRemove = Certificates.Where(c => c.ReadyToBeRemoved).ToList();
            if (certificatesToRemove.Any())
            {
                Text = Localization.GetString("RemovingCertificates");
                StatusLabel.Text = Localization.GetString("CertificatesRemoved");
                var report = await Task.Run(() => RemoveCertificates(certificatesToRemove, progress));
                ShowResult(report, "CertificatesDeletedSuccessfully", "CertificatesDeletionFailed");
            }

            // The final reload leaves the list showing the statuses after both steps.
            LoadCertificates();
        }
        #endregion

        #region public methods
        /// <summary>
        /// Checks that iCA and the CCD web service are installed
        /// </summary>
        /// <returns>false when either is missing or the check fails</returns>
        public bool PrerequisitesInstalled()
        {
            try
            {
                // Both checks always run, because their results are combined only afterwards. Any
                // exception from either check gives false, after it is logged.
                var helper = new Helper(Program.Logger);
                var iCAInstalled = helper.iCAInstalled();
                var ccdwsInstalled = helper.CCDWSInstalled();
                return iCAInstalled && ccdwsInstalled;
            }
            catch (Exception ex)
            {
                Program.Logger.Error("An exception occurred while checking for iCA and CCDWS. Message: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces each certificate through the DigitalId web service
        /// </summary>
        /// <returns>The final progress report</returns>
        public ProgressReport ReplaceCertificates(List<CertificateWithRenewalDetail> certificates, IProgress<ProgressReport> progress)
        {
            // A new generator is made for each certificate. The Boolean that
            // RenewProviderCertificate returns becomes that certificate's pass or fail.
            return ProcessCertificates(certificates, progress, "replace", c => GetNewDigitalId.RenewProviderCertificate(new CertificateRequestGenerator(), c.Certificate, "DigitalIdUpdater"));
        }

        /// <summary>
        /// Removes each certificate from the certificate store
        /// </summary>
        /// <returns>The final progress report</returns>
        public ProgressReport RemoveCertificates(List<CertificateWithRenewalDetail> certificates, IProgress<ProgressReport> progress)
        {
            // A removal counts as passed unless RemoveCertificateFromStore throws.
            return ProcessCertificates(certificates, progress, "remove", c =>
            {
                CertificateStoreHelper.RemoveCertificateFromStore(c.Certificate);
                return true;
            });
        }
        #endregion

        #region private methods
        /// <summary>
        /// Runs work on each certificate in turn. An exception is logged and counted as a failure,
        /// so one bad certificate never stops the batch.
        /// </summary>
        private ProgressReport ProcessCertificates(List<CertificateWithRenewalDetail> certificates, IProgress<ProgressReport> progress, string action, Func<CertificateWithRenewalDetail, bool> work)
        {
            var report = new ProgressReport();
            foreach (var certificate in certificates)
            {
                bool passed;
                try
                {
                    passed = work(certificate);
                }
                catch (Exception ex)
                {
                    Program.Logger.Error($"An exception occurred while trying to {action} certificate {certificate.CertName}. Message: {ex.Message}", ex);
                    passed = false;
                }

                if (passed)
                {
                    report.Passed++;
                }
                else
                {
                    report.Failed++;
                    report.FailedProviderCertificates.Add(certificate.CertName);
                }

                report.ProcessComplete++;
                // Integer division: with 3 certificates this gives 33, 66 and then 100. The last
                // value is always 100, because ProcessComplete then equals Count, and Count can't
                // be zero inside the loop.
                report.PercentComplete = report.ProcessComplete * 100 / certificates.Count;
                // A null progress is allowed and simply gets no reports.
                progress?.Report(report);
            }

            // The failed names and a summary are logged once, after the whole batch.
            foreach (var certName in report.FailedProviderCertificates)
                Program.Logger.Error($"Failed to {action} certificate: {certName}");
            Program.Logger.Info($"Tried to {action} {report.ProcessComplete} certificates: {report.Passed} passed, {report.Failed} failed.");

            return report;
        }

        private void LoadCertificates()
        {
            try
            {
                Certificates = CertificateStoreHelper.GetUserCertificatesWithRenewalDetail();
                CertificatesListView.Items.Clear();
                foreach (var certificate in Certificates)
                    CertificatesListView.Items.Add(new ListViewItem(new[] { certificate.CertName, certificate.Expiry.ToString("d"), certificate.Status }));
                Program.Logger.Info($"Listed {Certificates.Count} certificates.");
            }
            catch (Exception ex)
            {
                Program.Logger.Error("An exception occurred while loading certificates. Message: " + ex.Message, ex);
                // Resets to empty rather than keeping the previous list, so the next step can't
                // act on stale entries.
                Certificates = new List<CertificateWithRenewalDetail>();
                ShowMessage(string.Format(Localization.GetString("ErrorLoadingCertificates"), ex.Message), "Error", MessageBoxIcon.Error);
            }
        }

        private void ShowProgress(ProgressReport report)
        {
            // PercentComplete stays within 0–100 by construction, which fits the ProgressBar's
            // default range, since the designer sets no Maximum.
            ProgressBar.Value = report.PercentComplete;
        }

        /// <summary>
        /// Shows the success text when nothing failed, else the failure text with the log folder
        /// </summary>
        private void ShowResult(ProgressReport report, string successKey, string failureKey)
        {
            // The failure text is a format string whose {0} receives LogFolder, telling the user
            // where the log is.
            if (report.Failed == 0)
                ShowMessage(Localization.GetString(successKey), "Information", MessageBoxIcon.Information);
            else
                ShowMessage(string.Format(Localization.GetString(failureKey), LogFolder), "Error", MessageBoxIcon.Error);
        }

        private void ShowMessage(string text, string captionKey, MessageBoxIcon icon)
        {
            // The caption argument is itself a localization key. Each message is logged before it
            // is shown modally over this window.
            var caption = Localization.GetString(captionKey);
            Program.Logger.Info($"Message shown: {caption}: {text}");
            MessageBox.Show(this, text, caption, MessageBoxButtons.OK, icon);
        }
        #endregion
    }
}
