using System;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Feedback data shared by reports and usage events; ExecuteId identifies one run of the
    /// program, so all events from the same run carry the same id.
    /// </summary>
    public static class FeedbackTool
    {
        public static readonly Guid ExecuteId = Guid.NewGuid();
    }
}
