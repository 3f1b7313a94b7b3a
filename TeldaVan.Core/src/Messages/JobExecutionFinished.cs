/*
 * Sent by DbShellExecutableViewModel's finish handler with Model set to the finished document.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Messages
{
    public class JobExecutionFinished
    {
        public DbShellExecutableViewModel Model;
    }
}
