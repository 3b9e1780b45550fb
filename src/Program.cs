using System;

namespace UpSelf
{
    static class Program
    {
        // upgrade.exe starts this program as UpSelf.exe <list.xml> <upPath> <time>.
        [STAThread]
        static void Main(string[] args)
        {
            update.UpSelfDate(args[0], args[1], args[2]);
        }
    }
}
