/*
 * Builds the Unity container that supplies the Web API controllers and their dependencies. The
 * logger and the exception handler use container-controlled lifetime, so a single instance is
 * shared. Every other service is per-resolve: each resolution gets new instances, shared only
 * within that one object graph. Each InjectionConstructor names its constructor parameter types
 * explicitly, so changing the constructor of any registered class means changing its registration
 * here to match.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Unity;
using Unity.Lifetime;
using Unity.Injection;
using RenvaVik.WebApi.Controller;
using RenvaVik.Common.Interfaces;
using RenvaVik.Common.Resources;
using RenvaVik.Pdf.PdfConverter;
using RenvaVik.Print.PrintDocument;
using RenvaVik.Parser.RequestParsers;
using RenvaVik.ExceptionHandling;
using Brividor.Management.Shared.Interfaces;
using RenvaVik.DAL;

namespace RenvaVik.WebApi.Unity
{
    [ExcludeFromCodeCoverage]
    public class UnityContainerBinding
    {
        /// <summary>
        /// Creates the class bindings.
        /// </summary>
        /// <returns>Uses Microsoft Unity to register the default components using Service/Component Locator Pattern</returns>
        public IUnityContainer CreateClassBindings(ILogger logger = null)
        {
            IUnityContainer container = new UnityContainer();

            /*Logger Binding*/
            if (logger != null)
            {
                // A logger supplied by the host becomes the single logger for the whole container.
                container.RegisterInstance<ILogger>(logger, new ContainerControlledLifetimeManager());
            }
            else
            {
                // With no logger given, the container creates a RenvaVikLogging on first use and
                // reuses it from then on.
                container.RegisterType<ILogger, RenvaVikLogging>(new ContainerControlledLifetimeManager());
            }

            /*Exception Handling Binding*/
            container.RegisterType<IExceptionHandler, RenvaVik.ExceptionHandling.ExceptionHandler>(new ContainerControlledLifetimeManager(), new InjectionConstructor(typeof(ILogger)));

            /*Pdf Conversion Binding*/
            container.RegisterType<IPdfConversion, PdfConversion>(new PerResolveLifetimeManager(), new InjectionConstructor(RenvaVikResources.AbcPdfLicense, typeof(ILogger)));

            /*Print Pdf Portable Document Format Binding*/
            container.RegisterType<IPrintPdf, PrintPdf>(new PerResolveLifetimeManager(), new InjectionConstructor(typeof(ILogger)));

            /*PrintRaw Binding*/
            container.RegisterType<IRawPrint, RawPrint>(new PerResolveLifetimeManager());

            /*Print Request Parser*/
            container.RegisterType<IRequestParser, PrintRequestParser>(new PerResolveLifetimeManager(), new InjectionConstructor(typeof(IPdfConversion), typeof(IPrintPdf), typeof(ILogger), typeof(IRawPrint)));

            /*DBService*/
            container.RegisterType<IDBService, DBService>(new PerResolveLifetimeManager(), new InjectionConstructor(typeof(ILogger)));

            /*PrintQueueDBService*/
            container.RegisterType<IPrintQueueDBSvc, PrintQueueDBSvc>(new PerResolveLifetimeManager(), new InjectionConstructor(typeof(ILogger), typeof(IDBService)));

            /*Print Controller Binding*/
            container.RegisterType<IPrintController, PrintController>(new PerResolveLifetimeManager(), new InjectionConstructor(typeof(ILogger), typeof(IRequestParser), typeof(IExceptionHandler), typeof(IPrintQueueDBSvc)));

            /*Service Request Parser*/
            container.RegisterType<IServicesRequestParser, ServicesRequestParser>(new PerResolveLifetimeManager(), new InjectionConstructor(typeof(ILogger)));

            /*Services Controller Binding*/
            container.RegisterType<IServicesController, ServicesController>(new PerResolveLifetimeManager(), new InjectionConstructor(typeof(ILogger), typeof(IServicesRequestParser), typeof(IExceptionHandler)));

            // OwinStartup passes this container to UnityResolver, which serves as Web API's
            // dependency resolver.
            return container;
        }

    }
}
