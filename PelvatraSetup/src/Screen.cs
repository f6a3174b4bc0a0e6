/*
 * Declares seven named states with no members or behavior.
 */
using System.Drawing.Text;
using System.Windows.Forms;

namespace PelvatraSetup
{
    internal enum Screen { Welcome, WaitRevit, Working, Done, Error, UninstallConfirm, Removed }
}
