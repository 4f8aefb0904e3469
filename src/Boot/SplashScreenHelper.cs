/*
 * Shows the splash image when the ShowSplashScreen setting is on and returns an IDisposable whose
 * disposal closes it; with the setting off, the returned object does nothing, so callers can use
 * it in a using block either way.
 */
using System;
using System.Deployment;
using VELNORA.Desktop.Properties;
using System.Windows;

namespace VELNORA.Desktop.Boot
{
    class SplashScreenHelper
    {
        internal static IDisposable TryShow()
        {
            string splashScreenUri = "/Resources/Splash.png";

            if (Settings.Default.ShowSplashScreen)
            {
                SplashScreen ss = new SplashScreen(splashScreenUri);
                // The two true arguments request automatic closing and a topmost window.
                ss.Show(true, true);

                return new SplashScreenDisposer(ss);
            }
            else
            {
                return new SplashScreenDisposer();
            }
        }

        private class SplashScreenDisposer : IDisposable
        {
            private SplashScreen splash;

            internal SplashScreenDisposer()
            {
            }

            internal SplashScreenDisposer(SplashScreen splash)
            {
                this.splash = splash;
            }

            public void Dispose()
            {
                if (splash != null)
                {
                    try
                    {
                        // Fades out over one second; errors while closing are swallowed and the
                        // field is cleared, so a second Dispose does nothing.
                        splash.Close(TimeSpan.FromMilliseconds(1000));
                    }
                    catch
                    {
                    }
                    finally
                    {
                        splash = null;
                    }
                }
            }
        }
    }
}
