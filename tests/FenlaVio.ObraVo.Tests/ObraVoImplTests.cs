/*
 * Runs ObraVoImpl through FakeXrmEasy. Each test seeds the in-memory context, builds a plug-in
 * context with Run (stage, message, primary entity and optional images or input parameters) and
 * executes the plug-in. It then checks the touchpoint amounts, the Create target or the history
 * rows. The expected behaviour is as follows. At stage 40, opportunity updates copy a changed
 * amount to the touchpoints of that opportunity, comparing the package amount before actualvalue.
 * At stage 20, touchpoint creates take their amount and currency from the linked opportunity. At
 * stage 40, deletes of tracked entities and disassociations on membership relationships write
 * history rows.
 */
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using Xunit;

namespace FenlaVio.ObraVo.Tests
{
    /// <summary>
    /// Runs <see cref="ObraVoImpl"/> through FakeXrmEasy, which stands in for the Dynamics 365 host.
    /// </summary>
    public class ObraVoImplTests
    {
        private const string Touchpoint = "obvenix2_obvenix_attribution_touchpoint";
        private const string History = "obvenix2_obvenix_history";

        /// <summary>
        /// xUnit makes a new class instance for each test, so every test starts with an empty
        /// context and a new opportunity id.
        /// </summary>
        private readonly IXrmFakedContext context = MiddlewareBuilder.New()
            .AddCrud()
            .AddFakeMessageExecutors()
            .UseCrud()
            .UseMessages()
            .SetLicense(FakeXrmEasyLicense.RPL_1_5)
            .Build();

        /// <summary>
        /// The opportunity is stored only when a test passes it to Initialize.
        /// </summary>
        private readonly Entity opportunity = new Entity("opportunity", Guid.NewGuid());

        /// <summary>
        /// setUp is optional and skipped when null, so the Delete tests run with no input
        /// parameters at all.
        /// </summary>
        private void Run(int stage, string message, string entityName, Guid id, Action<XrmFakedPluginExecutionContext> setUp = null)
        {
            var pc = context.GetDefaultPluginContext();
            pc.Stage = stage;
            pc.MessageName = message;
            pc.PrimaryEntityName = entityName;
            pc.PrimaryEntityId = id;
            setUp?.Invoke(pc);
            context.ExecutePluginWith<ObraVoImpl>(pc);
        }

        /// <summary>
        /// A null amount leaves its attribute absent rather than zero, which lets tests model an
        /// opportunity with no package amount. The same entity is returned so calls can be chained,
        /// as in the Create theory.
        /// </summary>
        private static Entity Amounts(Entity entity, decimal? package, decimal? actual)
        {
            if (package.HasValue)
            {
                entity["obvenix2_obvenix_opportunity_amount"] = new Money(package.Value);
            }
            if (actual.HasValue)
            {
                entity["actualvalue"] = new Money(actual.Value);
            }
            return entity;
        }

        private Entity NewTouchpoint(Guid opportunityId)
        {
            var touchpoint = new Entity(Touchpoint, Guid.NewGuid());
            touchpoint["obvenix2_opportunityid"] = new EntityReference("opportunity", opportunityId);
            return touchpoint;
        }

        /// <summary>
        /// Each image is a new Entity holding only the amount fields, added under the keys
        /// "PreImage" and "PostImage".
        /// </summary>
        private void Update(decimal? prePackage, decimal? preActual, decimal? postPackage, decimal? postActual)
        {
            Run(40, "Update", "opportunity", opportunity.Id, pc =>
            {
                pc.PreEntityImages.Add("PreImage", Amounts(new Entity("opportunity", opportunity.Id), prePackage, preActual));
                pc.PostEntityImages.Add("PostImage", Amounts(new Entity("opportunity", opportunity.Id), postPackage, postActual));
            });
        }

        private Money TouchpointAmount(Guid id)
        {
            // The amount is read from the store, not from the test's entity object, so it reflects
            // what the plug-in wrote. The result is null if nothing was written.
            return context.CreateQuery(Touchpoint).Single(t => t.Id == id).GetAttributeValue<Money>("obvenix2_opportunity_amount");
        }

        private Entity[] HistoryRows()
        {
            return context.CreateQuery(History).ToArray();
        }

        [Fact]
        public void OpportunityUpdate_WritesChangedAmountToEveryTouchpointOfThatOpportunity()
        {
            var other = new Entity("opportunity", Guid.NewGuid());
            var first = NewTouchpoint(opportunity.Id);
            var second = NewTouchpoint(opportunity.Id);
            var foreign = NewTouchpoint(other.Id);
            context.Initialize(new[] { opportunity, other, first, second, foreign });

            // The package amount goes from 100 to 150. The foreign touchpoint belongs to the other
            // opportunity and must stay without an amount.
            Update(100m, null, 150m, null);

            Assert.Equal(150m, TouchpointAmount(first.Id).Value);
            Assert.Equal(150m, TouchpointAmount(second.Id).Value);
            Assert.Null(TouchpointAmount(foreign.Id));
        }

        /// <summary>
        /// Row 1: the package amount stays at 100, so nothing is written even though actualvalue
        /// changes from 1 to 2. Row 2: the package amount goes from 100 to 150, so 150 is written.
        /// Row 3: there is no package amount on either side, so actualvalue, changed from 1 to 2,
        /// writes 2.
        /// </summary>
        [Theory]
        [InlineData(100, 1, 100, 2, null)]
        [InlineData(100, 1, 150, 2, 150)]
        [InlineData(null, 1, null, 2, 2)]
        public void OpportunityUpdate_ComparesPackageAmountFirstThenActualValue(int? prePackage, int? preActual, int? postPackage, int? postActual, int? expected)
        {
            var touchpoint = NewTouchpoint(opportunity.Id);
            context.Initialize(new[] { opportunity, touchpoint });

            Update(prePackage, preActual, postPackage, postActual);

            Assert.Equal(expected, (int?)TouchpointAmount(touchpoint.Id)?.Value);
        }

        [Fact]
        public void OpportunityUpdate_WithoutPostImage_Throws()
        {
            context.Initialize(new[] { opportunity });

            // Only the pre image is supplied, and the missing post image must raise
            // InvalidPluginExecutionException.
            Assert.Throws<InvalidPluginExecutionException>(() => Run(40, "Update", "opportunity", opportunity.Id, pc =>
                pc.PreEntityImages.Add("PreImage", Amounts(new Entity("opportunity", opportunity.Id), 100m, null))));
        }

        [Theory]
        [InlineData(7, 9, 7)]
        [InlineData(null, 9, 9)]
        public void TouchpointCreate_TargetGetsOpportunityAmountAndCurrency(int? package, int? actual, int expected)
        {
            var currency = new EntityReference("transactioncurrency", Guid.NewGuid());
            Amounts(opportunity, package, actual)["transactioncurrencyid"] = currency;
            context.Initialize(new[] { opportunity });
            var target = NewTouchpoint(opportunity.Id);

            // Run never saves the touchpoint, so the assertions read the Target object that the
            // plug-in changed in place.
            Run(20, "Create", Touchpoint, target.Id, pc => pc.InputParameters["Target"] = target);

            Assert.Equal(expected, target.GetAttributeValue<Money>("obvenix2_opportunity_amount").Value);
            Assert.Equal(currency.Id, target.GetAttributeValue<EntityReference>("transactioncurrencyid").Id);
        }

        [Fact]
        public void Create_ThrowsOnlyForTouchpointWithoutOpportunity()
        {
            var contact = new Entity("contact", Guid.NewGuid());
            var unlinked = new Entity(Touchpoint, Guid.NewGuid());

            // The create step is registered for touchpoints only, so other creates go through untouched.
            Run(20, "Create", "contact", contact.Id, pc => pc.InputParameters["Target"] = contact);
            // The contact's empty Attributes show that the plug-in added nothing to a
            // non-touchpoint Target.
            Assert.Empty(contact.Attributes);
            // A touchpoint with no obvenix2_opportunityid must be rejected.
            Assert.Throws<InvalidPluginExecutionException>(() => Run(20, "Create", Touchpoint, unlinked.Id, pc => pc.InputParameters["Target"] = unlinked));
        }

        [Theory]
        [InlineData("contact", true)]
        [InlineData("systemuser", false)]
        public void Delete_WritesHistoryOnlyForTrackedEntities(string entityName, bool tracked)
        {
            var id = Guid.NewGuid();

            // No Target is supplied, so the history row can only come from the primary entity name
            // and id.
            Run(40, "Delete", entityName, id);

            var rows = HistoryRows();
            Assert.Equal(tracked ? 1 : 0, rows.Length);
            if (tracked)
            {
                Assert.Equal(entityName, rows[0]["obvenix2_entitylogicalname"]);
                // The entity id is stored as a string, not as a Guid or an EntityReference.
                Assert.Equal(id.ToString(), rows[0]["obvenix2_entityid"]);
            }
        }

        [Theory]
        [InlineData("listcontact_association", true)]
        [InlineData("contact_customer_accounts", false)]
        public void Disassociate_WritesHistoryOnlyForMembershipRelationships(string relationship, bool written)
        {
            var list = Guid.NewGuid();

            // Only the Relationship parameter is set; the list's name and id come from the primary
            // entity fields.
            Run(40, "Disassociate", "list", list, pc => pc.InputParameters["Relationship"] = new Relationship(relationship));

            var rows = HistoryRows();
            Assert.Equal(written ? 1 : 0, rows.Length);
            if (written)
            {
                Assert.Equal("list", rows[0]["obvenix2_entitylogicalname"]);
                Assert.Equal(list.ToString(), rows[0]["obvenix2_entityid"]);
            }
        }

        [Theory]
        [InlineData(40, "Update", "account")]
        [InlineData(10, "Delete", "contact")]
        public void StepWithoutRegistration_DoesNothing(int stage, string message, string entityName)
        {
            // Neither step has a handler, so a missing post image or a tracked delete goes unseen.
            Run(stage, message, entityName, Guid.NewGuid());

            // Passing means there were no history rows and no exception.
            Assert.Empty(HistoryRows());
        }
    }
}
