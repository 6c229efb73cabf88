/*
 * Runs the firmware upgrade once, on the UI thread from OnShown, so the dialog is already visible,
 * then closes it when Upgrade returns.
 */
using System;
using System.Windows.Forms;

namespace DFUApp
{
    partial class DFUApp : Form
    {
        public DFUApp()
        {
            InitializeComponent();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            new FWUpgrade(this).Upgrade();
            Close();
        }
    }
}
