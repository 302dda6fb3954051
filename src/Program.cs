using System;
using System.Windows.Forms;

namespace _RRC_Manager
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
