/*
 * Keeps attribution touchpoint records in line with their opportunity's amount and currency, and
 * writes a history record when a tracked record is deleted or removed from a marketing list or
 * campaign. The constructor registers four handlers by pipeline stage, message and entity, and the
 * base class's Execute invokes the first registration that matches the current event. Opportunity
 * updates push the post-image amount onto the touchpoints of that opportunity. Touchpoint creates
 * copy the opportunity's amount and currency onto the new record before it is saved.
 * Disassociations of list and campaign relationships reuse the delete handler.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Linq;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;
using Microsoft.Xrm.Sdk.Query;

namespace FenlaVio.ObraVo
{
    #region Enum

    /// <summary>
    /// Only the member names are used: they fill the tracked-entity set by name. A name must
    /// therefore match an entity logical name apart from letter case, and adding a member starts
    /// history recording for that entity's deletes.
    /// </summary>
    public enum TrackedDynamicsEntityType
    {
        Account,
        Appointment,
        obvenix2_Obvenix_ABTest,
        obvenix2_Obvenix_Attribution_Touchpoint,
        obvenix2_Obvenix_Event,
        obvenix2_Obvenix_Touchpoint,
        Campaign,
        CampaignActivity,
        CampaignItem,
        CampaignResponse,
        Contact,
        Email,
        Fax,
        IncidentResolution,
        Lead,
        Letter,
        List,
        ListMember,
        Opportunity,
        PhoneCall,
        RecurringAppointmentMaster,
        ServiceAppointment,
        Task,
        TransactionCurrency
    }
    #endregion

    /// <summary>
    /// Plugin that keeps attribution touchpoints in sync with opportunities
    /// and records deletions of tracked entities.
    /// </summary>    
    public class ObraVoImpl : Plugin
    {
        /// <summary>
        /// These aliases must equal the names given to the entity images when the step is
        /// registered; otherwise the image lookups below find nothing.
        /// </summary>
        private readonly string preImageAlias = "PreImage";
        private readonly string postImageAlias = "PostImage";
        /// <summary>
        /// Message names are compared with ==, which is ordinal and case-sensitive, against
        /// MessageName and in the registration tuples.
        /// </summary>
        private readonly string delete = "Delete";
        private readonly string update = "Update";
        private readonly string disassociate = "Disassociate";
        private readonly string create = "Create";

        /// <summary>
        /// Case-insensitive so that lowercase logical names such as "account" from the context
        /// match enum names such as Account. It is static and only read after initialization, so
        /// cached plugin instances share it.
        /// </summary>
        private static HashSet<string> TrackedEntities = new HashSet<string>(Enum.GetNames(typeof(TrackedDynamicsEntityType)), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initializes a new instance of the <see cref="ObraVoImpl"/> class.
        /// </summary>
        public ObraVoImpl()
            : base(typeof(ObraVoImpl))
        {           
            // Stage 40 is post-operation, so the update has run and the post image holds the new
            // amount.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, update, "opportunity", new Action<LocalPluginContext>(this.OnOpportunityUpdate)));
            // An empty entity name matches any primary entity, so every Disassociate and Delete at
            // stage 40 reaches these handlers, which filter further themselves.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, disassociate, "", new Action<LocalPluginContext>(this.OnDisassociate)));
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, delete, "", new Action<LocalPluginContext>(this.OnDelete)));
            // Stage 20 is pre-operation, so values set on the Target entity are saved with the
            // create itself, without a separate service call.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(20, create, "obvenix2_obvenix_attribution_touchpoint", new Action<LocalPluginContext>(this.OnBATCreate)));


        }

        /// <summary>
        /// plugin is fired after a many-to-many relationship is removed
        /// </summary>        
        protected void OnDisassociate(LocalPluginContext localContext)
        {
            localContext.Trace("Entering OnDisassociate method");

            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }

            var context = localContext.PluginExecutionContext;

            // Guard in addition to the registration filter; an invocation routed here for another
            // message does nothing.
            if (context.MessageName != disassociate)
            {
                return;
            }

            string rel = null;
            if (context.InputParameters.Contains("Relationship"))
            {
                // The relationship's SchemaName decides below whether a removal counts as a
                // deletion.
                rel = ((Relationship)context.InputParameters["Relationship"]).SchemaName;
            }

            // Without a relationship name there is nothing to classify, so the handler ends
            // without writing history.
            if (string.IsNullOrEmpty(rel))
            {
                return;
            }

            localContext.Trace("Disassociate[{0}]", rel);

            // Delegate removal from member list and campaign membership.
            if (rel == "listaccount_association"
                || rel == "listlead_association"
                || rel == "listcontact_association"
                || rel == "campaignlist_association")
            {
                // The history record uses the context's PrimaryEntityName and PrimaryEntityId, and
                // OnDelete still skips entities that are not in the tracked set.
                this.OnDelete(localContext);
            }
        }

        /// <summary>
        /// plugin is fired after a record is deleted
        /// </summary>        
        protected void OnDelete(LocalPluginContext localContext)
        {
            localContext.Trace("Entering OnDelete method");

            var context = localContext.PluginExecutionContext;
            // Example: a delete of a lead passes, since "lead" matches Lead; a delete of a quote
            // is skipped.
            if (!TrackedEntities.Contains(context.PrimaryEntityName))
            {
                localContext.Trace("Skip history record creation for deleted non-tracked entity");
                return;
            }
            var service = localContext.OrganizationService;
            // Writes one history row per event, holding the logical name and the id as text.
            // Nothing checks for existing rows, so repeated events write repeated rows.
            var record = new Entity("obvenix2_obvenix_history");
            record["obvenix2_entitylogicalname"] = context.PrimaryEntityName;
            record["obvenix2_entityid"] = context.PrimaryEntityId.ToString();
            service.Create(record);
            localContext.Trace("Saving new history record");
        }

        /// <summary>
        /// plugin is fired after a opportunity update
        /// </summary>        
        protected void OnOpportunityUpdate(LocalPluginContext localContext)
        {
            localContext.Trace("Entering OnOpportunityUpdate method");
            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }
            // obvenix2_obvenix_opportunity_amount is the new Opportunity Amount field added by obvenix package.
            // actualvalue is the same Opportunity Amount field from dynamics, if obvenix2_obvenix_opportunity_amount does not exist, 
            // fallback to actualvalue.

            var context = localContext.PluginExecutionContext;

            // Null means that no amount was found in that image.
            Money preImageAmount = null;
            Money postImageAmount = null;

            Entity preImage = context.PreEntityImages != null && context.PreEntityImages.Contains(preImageAlias) ? context.PreEntityImages[preImageAlias] : null;
            if (preImage != null)
            {
                // The package's amount field takes precedence; actualvalue is read only when that
                // field is absent from the image.
                if (preImage.Attributes.Contains("obvenix2_obvenix_opportunity_amount"))
                {
                    preImageAmount = (Money)preImage.Attributes["obvenix2_obvenix_opportunity_amount"];
                    localContext.Trace("Was able to fetch amount {0} from {1} from pre image", preImageAmount.Value, "obvenix2_obvenix_opportunity_amount");
                }
                else if (preImage.Attributes.Contains("actualvalue"))
                {
                    preImageAmount = (Money)preImage.Attributes["actualvalue"];
                    localContext.Trace("Was able to fetch amount {0} from {1} from pre image", preImageAmount.Value, "actualvalue");
                }
            }

            Entity postImage = context.PostEntityImages != null && context.PostEntityImages.Contains(postImageAlias) ? context.PostEntityImages[postImageAlias] : null;
            // Unlike the pre image, the post image is required, so a step registered without it
            // fails every opportunity update.
            if (postImage == null)
            {
                throw new InvalidPluginExecutionException("Failed to find the postImage Data");
            }
            Guid opportunityId = postImage.Id;
            if (postImage.Attributes.Contains("obvenix2_obvenix_opportunity_amount"))
            {
                postImageAmount = (Money)postImage.Attributes["obvenix2_obvenix_opportunity_amount"];
                localContext.Trace("Was able to fetch amount {0} from {1} from post image", postImageAmount.Value, "obvenix2_obvenix_opportunity_amount");
            }
            else if (postImage.Attributes.Contains("actualvalue"))
            {
                postImageAmount = (Money)postImage.Attributes["actualvalue"];
                localContext.Trace("Was able to fetch amount {0} from {1} from post image", postImageAmount.Value, "actualvalue");
            }

            // With no post amount there is nothing to copy, and the touchpoints keep their values.
            if (postImageAmount != null)
            {
                // A missing pre amount always counts as a change. Example: with no pre amount and
                // a post amount of 50, each touchpoint of the opportunity is set to 50.
                if (preImageAmount == null || !preImageAmount.Equals(postImageAmount))
                {
                    // The context tracks the queried touchpoints, so UpdateObject marks them and
                    // one SaveChanges sends all the updates.
                    OrganizationServiceContext serviceContext = new OrganizationServiceContext(localContext.OrganizationService);
                    try
                    {
                        // Touchpoints link to the opportunity through obvenix2_opportunityid; the
                        // query runs when the loop enumerates it.
                        var BATs = from c in serviceContext.CreateQuery("obvenix2_obvenix_attribution_touchpoint")
                                   where c["obvenix2_opportunityid"].Equals(opportunityId)
                                   select c;
                        foreach (Entity bat in BATs)
                        {
                            bat["obvenix2_opportunity_amount"] = postImageAmount;
                            serviceContext.UpdateObject(bat);
                        }
                        localContext.Trace("Saving amount on BATs");
                        // When no touchpoints match, nothing is marked and SaveChanges has nothing
                        // to send.
                        serviceContext.SaveChanges();
                    }
                    catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                    {
                        // Service faults are rethrown as InvalidPluginExecutionException carrying
                        // the fault message, which makes the opportunity update fail.
                        throw new InvalidPluginExecutionException(string.Format("Error Saving Touchpoints - {0}", ex.Message), ex);
                    }
                }
            }
        }
         
        protected void OnBATCreate(LocalPluginContext localContext)
        {
            localContext.Trace("Entering OnBATCreate method");
            if (localContext == null)
            {
                throw new ArgumentNullException("localContext");
            }

            var context = localContext.PluginExecutionContext;

            // For Create, the new record arrives as the Target input parameter.
            if (!context.InputParameters.Contains("Target") || !(context.InputParameters["Target"] is Entity))
            {
                throw new InvalidPluginExecutionException("Failed to find the Target entity in InputParameters");
            }
            Entity touchpoint = (Entity)context.InputParameters["Target"];
            // The handler is registered for touchpoint creates only, so a Target of another entity
            // here is an error.
            if (touchpoint.LogicalName != "obvenix2_obvenix_attribution_touchpoint")
            {
                throw new InvalidPluginExecutionException("Its not obvenix2_obvenix_attribution_touchpoint entity");
            }

            if (!(touchpoint.Attributes.Contains("obvenix2_opportunityid")))
            {
                throw new InvalidPluginExecutionException("obvenix2_obvenix_attribution_touchpoint entity does not contain obvenix2_opportunityid field");
            }

            // The lookup must be an EntityReference; only its Id is used.
            Guid opportunityId = ((EntityReference)touchpoint.Attributes["obvenix2_opportunityid"]).Id;
            localContext.Trace("Was able to fetch Opportunity Id {0} from touchpoint", opportunityId.ToString());

            OrganizationServiceContext serviceContext = new OrganizationServiceContext(localContext.OrganizationService);
            try
            {
                // First needs an opportunity with that id and throws when none matches, instead of
                // leaving the touchpoint without values.
                var opportunity = (from c in serviceContext.CreateQuery("opportunity")
                                   where c["opportunityid"].Equals(opportunityId)
                                   select c).First();

                Money amount = null; //BLANK AMOUNTS ARE ALLOWED
                // Uses the same precedence as OnOpportunityUpdate, so creates and later updates
                // read the amount from the same field.
                if(opportunity.Attributes.Contains("obvenix2_obvenix_opportunity_amount"))
                {
                    amount = (Money)opportunity.Attributes["obvenix2_obvenix_opportunity_amount"];
                    localContext.Trace("Was able to fetch amount {0} from {1}", amount.Value, "obvenix2_obvenix_opportunity_amount");
                } else if (opportunity.Attributes.Contains("actualvalue"))
                {
                    amount = (Money) opportunity.Attributes["actualvalue"];
                    localContext.Trace("Was able to fetch amount {0} from {1}", amount.Value, "actualvalue");
                }

                // The currency is read with the indexer, so an opportunity without
                // transactioncurrencyid makes this line throw rather than continue.
                var opportunityCurrencyRef = opportunity.Attributes["transactioncurrencyid"];

                localContext.Trace("Was able to fetch currency {0} from opportunity", opportunityCurrencyRef.ToString());

                touchpoint.Attributes["transactioncurrencyid"] = opportunityCurrencyRef;
                localContext.Trace("Saving currency on touchpoint");

                // A null amount is written as it is, which leaves the touchpoint's amount empty.
                touchpoint.Attributes["obvenix2_opportunity_amount"] = amount;
                localContext.Trace("Saving amount on touchpoint");

                // The touchpoint is not tracked by serviceContext, so this call sends nothing. The
                // values are saved because the Target is changed in a pre-operation stage.
                serviceContext.SaveChanges();
            }
            catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
            {
                // Wraps service faults the same way as the update handler, so the touchpoint
                // create fails with the fault message.
                throw new InvalidPluginExecutionException(string.Format("Error Saving Touchpoints - {0}", ex.Message), ex);
            }
        }
    }
}
