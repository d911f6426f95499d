using Microsoft.Extensions.Options;

namespace TALDAREN.Plugin.FormulaManagement.Abstractions.Implements
{
    /// <summary>
    /// 默认的配方管理实现
    /// </summary>
    public class DefaultFormulaProvider : IFormulaProvider
    {
        private readonly TALDARENPluginFormulaManagementOptions _options;

        public DefaultFormulaProvider(IOptions<TALDARENPluginFormulaManagementOptions> options)
        {
            _options = options.Value;
        }
    }
}
