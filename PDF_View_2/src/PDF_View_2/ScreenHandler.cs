using System;
using System.Windows;
using System.Windows.Forms;
using Screen = System.Windows.Forms.Screen;

namespace PDF_View_2
{
    class ScreenHandler
    {
        public static Screen GetCurrentScreen(Window window)
        {
            // Casting truncates fractional positions and sizes. The screen that overlaps the
            // window most is returned.
            return Screen.FromRectangle(new System.Drawing.Rectangle((int)window.Left, (int)window.Top, (int)window.Width, (int)window.Height));
        }

        /// <summary>
        /// With a single screen or an index past the end, the primary entry screens[0] is used. A
        /// negative index is not guarded.
        /// </summary>
        public static Screen GetScreenById(int requestedScreen)
        {
            //get all screens
            Screen[] screens = Screen.AllScreens;

            //determine that there is more than one screen, and that the suggested screen is in range of the screens we have
            if (screens.Length > 1 && requestedScreen < screens.Length)
            {
                //set the window to the suggested screen
                return screens[requestedScreen];
            }
            else
            {
                //set window to primary screen
                return screens[0];
            }
        }

        /// <summary>
        /// Needs an exact device-name match. If nothing matches, it falls back to the first screen.
        /// </summary>
        public static Screen GetScreenByName(String deviceName)
        {
            //get all screens
            Screen[] screens = Screen.AllScreens;

            foreach (Screen screen in screens)
            {
                if(screen.DeviceName == deviceName)
                {
                    return screen;
                }
            }

            return screens[0];
        }
    }
}
