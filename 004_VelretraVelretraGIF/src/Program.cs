using System;

namespace Velretra.VelretraGIF
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
        }
    }
}
