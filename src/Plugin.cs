using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.ServiceModel;

namespace FenlaVio.ObraVo
{
    public class Plugin : IPlugin
    {
        /// <summary>
        /// Created lazily and filled in by the derived constructor. Instances are cached and shared
        /// across threads, so the list must not change after construction.
        /// </summary>
        private Collection<Tuple<int, string, string, Action<LocalPluginContext>>> registeredEvents;

        /// <summary>
        /// Gets the List of events that the plugin should fire for.
        /// Each List
        /// Item1, Pipeline stage
        /// Item2, Message name
        /// Item3, Primary entity name, empty for all entities
        /// Item4, Delegate of the method to fire.
        /// </summary>
        protected Collection<Tuple<int, string, string, Action<LocalPluginContext>>> RegisteredEvents
        {
            get
            {
                if (this.registeredEvents == null)
                {
                    this.registeredEvents = new Collection<Tuple<int, string, string, Action<LocalPluginContext>>>();
                }

                return this.registeredEvents;
            }
        }

        /// <summary>
        /// Gets or sets the name of the child class.
        /// </summary>
        /// <value>The name of the child class.</value>
        protected string ChildClassName
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Plugin"/> class.
        /// </summary>
        /// <param name="childClassName">The type of the child class that inherits this base class.</param>
        internal Plugin(Type childClassName)
        {
            // Stores the full type name, used only to label trace output.
            ChildClassName = childClassName.ToString();
        }

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <remarks>
        /// For improved performance, Microsoft CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }
            
            // Construct the Local plug-in context.
            LocalPluginContext localcontext = new LocalPluginContext(serviceProvider);

            localcontext.Trace(String.Format(CultureInfo.InvariantCulture, "Entered {0}.Execute()", ChildClassName));

            try
            {
                // Iterate over all of the expected registered events to ensure that the plugin
                // has been invoked by an expected event
                var entityAction = RegisteredEvents.Where(a => a.Item1 == localcontext.PluginExecutionContext.Stage
                    && a.Item2 == localcontext.PluginExecutionContext.MessageName
                    && (string.IsNullOrWhiteSpace(a.Item3) || a.Item3 == localcontext.PluginExecutionContext.PrimaryEntityName))
                    .Select(a => a.Item4).FirstOrDefault();

                if (entityAction != null)
                {
                    localcontext.Trace(String.Format(CultureInfo.InvariantCulture, "{0} is firing for Entity: {1}, Message: {2}", ChildClassName, localcontext.PluginExecutionContext.PrimaryEntityName, localcontext.PluginExecutionContext.MessageName));

                    entityAction.Invoke(localcontext);
                }
            }
            catch (FaultException<OrganizationServiceFault> e)
            {
                localcontext.Trace(String.Format(CultureInfo.InvariantCulture, "Exception: {0}", e.ToString()));

                // Handle the exception.
                throw;
            }
            finally
            {
                localcontext.Trace(String.Format(CultureInfo.InvariantCulture, "Exiting {0}.Execute()", ChildClassName));
            }
        }

        #region Nested Classes

        /// <summary>
        /// Plug-in context object.
        /// </summary>
        protected class LocalPluginContext
        {
            internal IServiceProvider ServiceProvider
            {
                get;
                private set;
            }

            internal IOrganizationService OrganizationService
            {
                get;
                private set;
            }

            internal IPluginExecutionContext PluginExecutionContext
            {
                get;
                private set;
            }

            internal ITracingService TracingService
            {
                get;
                private set;
            }

            private LocalPluginContext()
            {
            }

            internal LocalPluginContext(IServiceProvider serviceProvider)
            {
                if (serviceProvider == null)
                {
                    throw new ArgumentNullException("serviceProvider");
                }

                // Obtain the execution context service from the service provider.
                PluginExecutionContext = (IPluginExecutionContext)
                    serviceProvider.GetService(typeof(IPluginExecutionContext));

                // Obtain the tracing service from the service provider.
                TracingService = (ITracingService)
                    serviceProvider.GetService(typeof(ITracingService));

                // Obtain the Organization Service factory service from the service provider
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                    serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                // Use the factory to generate the Organization Service.
                OrganizationService = factory.CreateOrganizationService(PluginExecutionContext.UserId);
            }

            /// <summary>
            /// Writes a trace message to the trace log.
            /// </summary>
            /// <param name="formatString">Format of the message to trace.</param>
            /// <param name="parameters">Values for the format string.</param>
            internal void Trace(string formatString, params object[] parameters)
            {
                // Blank messages and a missing tracing service are ignored, so tracing never
                // throws for those cases.
                if (string.IsNullOrWhiteSpace(formatString) || TracingService == null) return;
                // A message without values is traced as it is, so braces in it are not read as a
                // format.
                if (parameters.Length == 0)
                {
                    TracingService.Trace("{0}", formatString);
                    return;
                }
                TracingService.Trace(formatString, parameters);
            }
        }

        #endregion
    }
}
