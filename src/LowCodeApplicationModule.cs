/*
 * Wires this module's AutoMapper setup into ABP: it registers the object mapper for this module
 * and loads and validates the profiles in its assembly.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;
using IxvoLio.Abp.Aspose.Excel;

namespace IxvoLio.Abp.LowCode;

[DependsOn(
    typeof(LowCodeDomainModule),
    typeof(LowCodeApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AsposeExcelModule),
    typeof(AbpAutoMapperModule)
)]
public class LowCodeApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Registers the mapper under this module type, matching the ObjectMapperContext that the
        // base application service sets.
        context.Services.AddAutoMapperObjectMapper<LowCodeApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            options.AddMaps<LowCodeApplicationModule>(true);
        });
    }
}
