/*
 * Starts the app by running the main form until it closes.
 */
using System;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace GLightRunner
{
    static class Program
    {
        [MTAThread]
        static void Main()
        {
            Application.Run(new frmMain());
        }
    }
}
