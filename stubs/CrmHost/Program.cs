// Stand-in for Dynamics 365: stores the records an order's status change meets, then runs the
// plug-in on the Update of the Target as the CRM server would, and prints what the user would see.
using Microsoft.Crm.Sdk.Samples;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;

namespace CrmHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Run(args, new OrganizationService());
        }

        public static int Run(string[] args, OrganizationService service)
        {
            if (args.Length > 1 && args[0] == "--license")
            {
                service.Create(new Entity("new_briritiadata") { ["new_product"] = "dynamiccrm-purchasingassistant", ["new_value"] = args[1] });
                args = args.Skip(2).ToArray();
            }
            if (args.Length < 2)
            {
                Console.WriteLine("usage: CrmHost.exe [--license <encrypted new_value>] <target entity> <statuscode> [<purchase order new_status> ...]");
                return 2;
            }

            string orderNumber = "ORD-00001";
            Guid orderId = service.Create(new Entity("salesorder") { ["ordernumber"] = orderNumber });
            foreach (string status in args.Skip(2))
                service.Create(new Entity("new_purchaseorder") { ["new_salesorderid"] = orderNumber, ["new_status"] = status });

            Entity target = new Entity(args[0]);
            // Any other entity goes in with no Id, which a server Update Target always has.
            if (args[0] == "salesorder")
            {
                target.Id = orderId;
                target["salesorderid"] = orderId;
                target["statuscode"] = new OptionSetValue(int.Parse(args[1]));
            }
            // Only the message, entity name, user and Target are set, whereas the server's context
            // also carries stage, depth, images and the organization.
            RemoteExecutionContext context = new RemoteExecutionContext { MessageName = "Update", PrimaryEntityName = args[0], UserId = Guid.NewGuid() };
            context.InputParameters["Target"] = target;

            IPlugin plugin = new ValidatePASalesOrder();
            try
            {
                plugin.Execute(new PluginHost(context, service));
                Console.WriteLine("Update allowed.");
                return 0;
            }
            catch (InvalidPluginExecutionException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
