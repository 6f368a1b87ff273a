// Stand-in of the Awesome.Iiko.ViewSession screen helper library: only the call FpsPlugin makes.
using System;
using System.Linq;
using System.Windows.Forms;

namespace Awesome.Iiko.ViewSession.Helpers
{
    public static class ScreenHelper
    {
        public static Screen GetScreen(Func<Screen, bool> predicate)
        {
            return Screen.AllScreens.FirstOrDefault(predicate);
        }
    }
}
