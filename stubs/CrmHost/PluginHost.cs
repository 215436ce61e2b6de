// Stand-in for Dynamics 365: the plug-in pipeline's services, handed to IPlugin.Execute.
using Microsoft.Xrm.Sdk;
using System;

namespace CrmHost
{
    public class PluginHost : IServiceProvider, IOrganizationServiceFactory, ITracingService
    {
        private readonly IPluginExecutionContext context;
        private readonly IOrganizationService service;

        public PluginHost(IPluginExecutionContext context, IOrganizationService service)
        {
            this.context = context;
            this.service = service;
        }

        public object GetService(Type serviceType)
        {
            return serviceType.IsInstanceOfType(this) ? (object)this : serviceType.IsInstanceOfType(context) ? context : null;
        }

        /// <summary>
        /// Ignores userId and returns the one shared service, whereas the real factory acts as the
        /// given user.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return service;
        }

        public void Trace(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
