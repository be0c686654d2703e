using System;

namespace DataIntegrator.Tests
{
    /// <summary>
    /// Runs a test body in a second application domain whose entry assembly is this test program,
    /// as the service's own is when the controller names it in SendError and SendInfo.
    /// </summary>
    public static class EntryDomain
    {
        public static void Main() => ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("body"))();

        public static void Run(CrossAppDomainDelegate body)
        {
            var domain = AppDomain.CreateDomain("entry", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("body", body);
                domain.ExecuteAssembly(typeof(EntryDomain).Assembly.Location);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
