/*
 * Registers the machine services in a dependency-injection container, either the production
 * hardware services with their configuration objects or just the simulated MelviTecDevelopment.
 * After the container is built, InitializeServices resolves IMelviTec and starts board
 * initialisation only for the production implementation.
 */
using HardwareAccess.Domain;
using HardwareAccess.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using MelviTec.DataTransfer;
using System;
using System.Threading.Tasks;

namespace MelviTec
{
    public static class MelviTecUtility
    {
        public static void AddServicesForProduction(IServiceCollection services, ApplicationPaths applicationPaths, HardwareConfiguration hardwareConfig, DeviceConfiguration deviceConfig)
        {
            // TryAddSingleton leaves an already registered configuration instance in place,
            // whereas the service registrations below always add an entry.
            services.TryAddSingleton(applicationPaths);
            services.TryAddSingleton(hardwareConfig);
            services.TryAddSingleton(deviceConfig);
            services.AddSingleton<MicroControllerService>();
            services.AddSingleton<PosPaymentService>();
            services.AddSingleton<ScannerService>();
            services.AddSingleton<SignaturePadService>();

            services.AddSingleton<IMelviTec, MelviTecProduction>();
        }

        public static void AddServicesForDevelopment(IServiceCollection services)
        {
            services.AddSingleton<IMelviTec, MelviTecDevelopment>();
        }

        public static Task InitializeServices(IServiceProvider services)
        {
            // Resolving IMelviTec here constructs the singleton, so the implementation's
            // constructor runs at this point.
            var machine = services.GetRequiredService<IMelviTec>();
            if (machine is MelviTecProduction prod)
                return prod.InitBoard();

            return Task.CompletedTask;
        }
    }
}
