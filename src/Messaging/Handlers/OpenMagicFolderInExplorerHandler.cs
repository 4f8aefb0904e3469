/*
 * Opens the configured folder in the shell, waiting for it to appear: a new thread checks up to 20
 * times, 300 ms apart (about six seconds), and starts the folder path as a process on the first
 * check that finds it. If it never appears, the thread ends without notice; Handle itself returns
 * at once.
 */
using VELNORA.ComponentModel;
using Topics.Radical.Messaging;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace VELNORA.Desktop.Messaging.Handlers
{
    class OpenMagicFolderInExplorerHandler : AbstractMessageHandler<OpenMagicFolderInExplorer>
    {
        private readonly VELNORA.ComponentModel.IApplicationConfiguration appConfig;
        public OpenMagicFolderInExplorerHandler(VELNORA.ComponentModel.IApplicationConfiguration appConfig)
        {
            this.appConfig = appConfig;
        }

        public override void Handle(object sender, OpenMagicFolderInExplorer message)
        {
            Thread t = new Thread(() =>
            {
                for (int i = 0; i < 20; i++)
                {
                    if (Directory.Exists(appConfig.MagicFolderPath))
                    {
                        Process.Start(appConfig.MagicFolderPath);
                        return;
                    }
                    Thread.Sleep(300);
                }
            });

            t.Start();
        }
    }
}
