/*
 * Starts the program through the Visual Basic application base class, which turns on visual
 * styles, allows one running instance only and shows Form1 as the main window.
 */
using System;
using Microsoft.VisualBasic.ApplicationServices;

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
    class DICOMHost : WindowsFormsApplicationBase
    {
        public DICOMHost()
        {
            EnableVisualStyles = true;
            IsSingleInstance = true;
            MainForm = new Form1();
        }
    }
}
