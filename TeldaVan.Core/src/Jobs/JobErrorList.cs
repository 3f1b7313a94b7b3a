/*
 * Collects error message strings reported while DbShell runnables are generated for jobs.
 */
using System;
using System.Collections.Generic;

namespace TeldaVan.Core.Jobs
{
    public class JobErrorList : List<String>
    {
    }
}
