/*
 * Shows an end-of-run message for a ProcessType and tells its host when the user clicks OK by
 * raising DialogClosed. A host can create it from XAML with the parameterless constructor and call
 * Configure later, or pass the type to the second constructor. Configure can be called again to
 * rewrite the text for a new run. The dialog never hides itself, so closing it is up to the code
 * that handles DialogClosed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObroBex.Views
{
    public partial class ProcessCompletionDialog : UserControl
    {
        /// <summary>
        /// Raised with EventArgs.Empty on each OK click; nothing else happens on that click, so a
        /// handler must hide or remove the dialog.
        /// </summary>
        public event EventHandler? DialogClosed;
        
        public ProcessCompletionDialog()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Chains to the parameterless constructor first so InitializeComponent has created
        /// TitleText and MessageText before Configure writes to them.
        /// </summary>
        public ProcessCompletionDialog(ProcessType processType, bool wasStopped = false) : this()
        {
            Configure(processType, wasStopped);
        }
        
        public void Configure(ProcessType processType, bool wasStopped)
        {
            // The title stays "Process Completed" even for a stopped run; only the message text
            // differs.
            TitleText.Text = "Process Completed";
            
            // A stopped run takes precedence over the process type, so every type gets the same
            // partial-results message.
            if (wasStopped)
            {
                MessageText.Text = "The process was stopped. Partial results may have been saved to your specified output file location.";
            }
            else
            {
                // Any ProcessType not named in the arms below falls through to the generic
                // message.
                MessageText.Text = processType switch
                {
                    ProcessType.QuickScan => "The domain DNS scanning process has completed successfully. The results have been saved to your specified output file location.",
                    ProcessType.AdvancedLookup => "The advanced DNS scanning process has completed successfully. The results have been saved to your specified output file location.",
                    ProcessType.SubdomainLookup => "The subdomain lookup process has completed successfully. The results have been saved to your specified output file location.",
                    ProcessType.ReverseDNSLookup => "The reverse DNS lookup process has completed successfully. The results have been saved to your specified output file location.",
                    ProcessType.DomainProfileReport => "The domain profile report generation has completed successfully. The PDF files have been saved to your specified output location.",
                    ProcessType.EmailExplorer => "The email DNS scanning process has completed successfully. The results have been saved to your specified output file location.",
                    ProcessType.MyDomains => "The My Domains DNS scanning process has completed successfully. The results have been saved to your specified output file location.",
                    ProcessType.MatchMerge => "The CSV merge process has completed successfully. The merged file has been saved to your specified output location.",
                    ProcessType.Combinator => "The report combination process has completed successfully. The combined file has been saved to your specified output location.",
                    _ => "The process has completed successfully. The results have been saved to your specified output file location."
                };
            }
        }
        
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogClosed?.Invoke(this, EventArgs.Empty);
        }
    }
}
