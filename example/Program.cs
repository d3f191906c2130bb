/*
 * Builds an in-memory organization with FakeXrmEasy and seeds it with an opportunity worth 100 in
 * a given currency, a contact and a list. It then drives ObraVoImpl through four steps in turn and
 * prints what each step left behind. Each step does or mirrors the platform operation through the
 * organization service, and then Raise runs the plug-in against the same context, so the plug-in
 * sees and writes the same stored rows. The Create step must come first, because the later print
 * of the touchpoint expects exactly one touchpoint row.
 */
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using System;
using System.IO;
using System.Linq;

namespace FenlaVio.ObraVo.Example
{
    /// <summary>
    /// Does the Dynamics 365 host's part: FakeXrmEasy holds the organization in memory and raises
    /// the plug-in's registered steps through <see cref="IPlugin.Execute"/>.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The logical name is shared by the Create step and by the query in PrintTouchpoint.
        /// </summary>
        private const string Touchpoint = "obvenix2_obvenix_attribution_touchpoint";

        public static void Main()
        {
            // The CRUD and message middleware let Main's service calls and the plug-in read and
            // write one shared in-memory store.
            IXrmFakedContext context = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors()
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();

            var currency = new EntityReference("transactioncurrency", Guid.NewGuid());
            var opportunity = new Entity("opportunity", Guid.NewGuid());
            // At Create the plug-in copies this amount and this currency onto the touchpoint, so
            // the first print shows 100 and this currency id.
            opportunity["actualvalue"] = new Money(100m);
            opportunity["transactioncurrencyid"] = currency;
            var contact = new Entity("contact", Guid.NewGuid());
            var list = new Entity("list", Guid.NewGuid());
            context.Initialize(new[] { opportunity, contact, list });
            var service = context.GetOrganizationService();
            Console.WriteLine("Opportunity: amount 100, currency {0}", currency.Id);

            // Create (stage 20): the plug-in fills the Target before it is saved.
            var touchpoint = new Entity(Touchpoint, Guid.NewGuid());
            touchpoint["obvenix2_opportunityid"] = opportunity.ToEntityReference();
            // Raise runs before service.Create because at stage 20 the plug-in changes the Target
            // object in place. The same touchpoint object is then saved with the amount and
            // currency that were filled in.
            Raise(context, 20, "Create", touchpoint.ToEntityReference(), pc => pc.InputParameters["Target"] = touchpoint);
            service.Create(touchpoint);
            PrintTouchpoint(context, "Create touchpoint (stage 20)");

            // Update (stage 40): the amount changes from 100 to 150 after it is saved.
            var pre = new Entity("opportunity", opportunity.Id);
            // Only actualvalue is set and there is no package amount, so the plug-in compares
            // actualvalue, here 100 against 150.
            pre["actualvalue"] = new Money(100m);
            var post = new Entity("opportunity", opportunity.Id);
            post["actualvalue"] = new Money(150m);
            // The stored opportunity is updated before Raise, because stage 40 runs after the
            // save.
            service.Update(post);
            // The post image (150) differs from the pre image (100), so this opportunity's
            // touchpoint receives 150.
            Raise(context, 40, "Update", opportunity.ToEntityReference(), pc =>
            {
                pc.PreEntityImages.Add("PreImage", pre);
                pc.PostEntityImages.Add("PostImage", post);
            });
            PrintTouchpoint(context, "Update opportunity amount 100 -> 150 (stage 40)");

            service.Delete("contact", contact.Id);
            // Deleting a contact is tracked, which writes one history row holding "contact" and
            // the contact's id.
            Raise(context, 40, "Delete", contact.ToEntityReference(), pc => pc.InputParameters["Target"] = contact.ToEntityReference());
            PrintHistory(context, "Delete contact (stage 40)");

            // History rows build up, so this print lists the row for the list and also the
            // contact's row from the Delete step.
            Raise(context, 40, "Disassociate", list.ToEntityReference(), pc =>
            {
                pc.InputParameters["Target"] = list.ToEntityReference();
                pc.InputParameters["Relationship"] = new Relationship("listcontact_association");
            });
            PrintHistory(context, "Disassociate listcontact_association (stage 40)");
        }

        private static void Raise(IXrmFakedContext context, int stage, string message, EntityReference primary, Action<XrmFakedPluginExecutionContext> setUp)
        {
            // Stage, message and primary entity are set first; setUp runs last so it can add
            // images and input parameters on top of them.
            var pc = context.GetDefaultPluginContext();
            pc.Stage = stage;
            pc.MessageName = message;
            pc.PrimaryEntityName = primary.LogicalName;
            pc.PrimaryEntityId = primary.Id;
            setUp(pc);
            // FakeXrmEasy's tracing service writes to the console; the plug-in's trace is not shown.
            var console = Console.Out;
            Console.SetOut(TextWriter.Null);
            try
            {
                context.ExecutePluginWith<ObraVoImpl>(pc);
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        private static void PrintTouchpoint(IXrmFakedContext context, string step)
        {
            // Single throws unless there is exactly one touchpoint, and Main creates only one.
            var touchpoint = context.CreateQuery(Touchpoint).Single();
            // The null-conditional operators print an empty value for any field the plug-in never
            // wrote.
            Console.WriteLine("{0}: touchpoint amount {1}, currency {2}", step,
                touchpoint.GetAttributeValue<Money>("obvenix2_opportunity_amount")?.Value,
                touchpoint.GetAttributeValue<EntityReference>("transactioncurrencyid")?.Id);
        }

        private static void PrintHistory(IXrmFakedContext context, string step)
        {
            var rows = context.CreateQuery("obvenix2_obvenix_history").ToList();
            Console.WriteLine("{0}: {1} history row(s)", step, rows.Count);
            foreach (var row in rows)
            {
                // The indexer reads both attributes directly, so every history row must carry
                // them.
                Console.WriteLine("  {0} {1}", row["obvenix2_entitylogicalname"], row["obvenix2_entityid"]);
            }
        }
    }
}
