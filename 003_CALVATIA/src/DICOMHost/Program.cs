using System;
using System.Windows;
using Microsoft.VisualBasic.ApplicationServices;
using System.Windows.Forms;
using DICOMHost;

namespace DICOMHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var myApp = new DICOMHost();
            myApp.Run(args);
        }
    }
    class DICOMHost : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        public DICOMHost()
        {
            EnableVisualStyles = true;
            // A second launch passes its arguments to the running instance and exits.
            IsSingleInstance = true;
            MainForm = new Form1();             
        }
    }
}
