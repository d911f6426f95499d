using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TALDAREN.Plugin.FormulaManagement.Abstractions;
using TALDAREN.Plugin.FormulaManagement.Abstractions.Implements;
using TALDAREN.Plugin.FormulaManagement.Abstractions.Models.Formulas;
using Xunit;

namespace TALDAREN.Plugin.FormulaManagement.Abstractions.Tests
{
    public class FormulaProviderTests
    {
        [Fact]
        public void TryAddFormulaManagement_RegistersDefaultProviderAndKeepsTheHostsOwn()
        {
            var formula = new FormulaModel { Id = Guid.NewGuid(), Name = "配方A", Code = "A" };
            var services = new ServiceCollection().TryAddFormulaManagement(options => options.MockFormulaModels.Add(formula)).BuildServiceProvider();
            Assert.IsType<DefaultFormulaProvider>(services.GetRequiredService<IFormulaProvider>());
            Assert.Same(formula, services.GetRequiredService<IOptions<TALDARENPluginFormulaManagementOptions>>().Value.MockFormulaModels.Single());

            Assert.IsType<DefaultFormulaProvider>(new ServiceCollection().TryAddFormulaManagement().BuildServiceProvider().GetRequiredService<IFormulaProvider>());

            var hostProvider = new HostFormulaProvider();
            var hosted = new ServiceCollection().AddSingleton<IFormulaProvider>(hostProvider).TryAddFormulaManagement().BuildServiceProvider();
            Assert.Same(hostProvider, hosted.GetRequiredService<IFormulaProvider>());
        }

        private class HostFormulaProvider : IFormulaProvider
        {
        }
    }
}
