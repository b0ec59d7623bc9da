/*
 * Base class for this module's application services, tying their localization and object mapping
 * to this module.
 */
using Volo.Abp.Application.Services;
using IxvoLio.Abp.LowCode.Localization;

namespace IxvoLio.Abp.LowCode;

public abstract class LowCodeAppService : ApplicationService
{
    protected LowCodeAppService()
    {
        LocalizationResource = typeof(LowCodeResource);
        ObjectMapperContext = typeof(LowCodeApplicationModule);
    }
}
