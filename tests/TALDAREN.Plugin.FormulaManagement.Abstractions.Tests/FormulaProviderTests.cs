/*
 * Checks the in-memory provider through the service collection: registration, formula queries and
 * edits, version handling, the process route, and applying. xUnit builds a new test class instance
 * for each test, so the _provider field gives every test fresh formulas with no versions or
 * applied records, while the static ids are shared. Tests that need parameters or applying first
 * call CreateCurrentVersionAsync, which adds a current version to the aluminium formula.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TALDAREN.Plugin.FormulaManagement.Abstractions;
using TALDAREN.Plugin.FormulaManagement.Abstractions.Implements;
using TALDAREN.Plugin.FormulaManagement.Abstractions.Models.Formulas;
using TALDAREN.Plugin.FormulaManagement.Abstractions.Models.FormulaVersions;
using Xunit;

namespace TALDAREN.Plugin.FormulaManagement.Abstractions.Tests
{
    public class FormulaProviderTests
    {
        /// <summary>
        /// Covers three registrations: with an options action, where the exact instance added stays
        /// in the options; with no action; and after the host has already registered its own
        /// IFormulaProvider, which must be kept.
        /// </summary>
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

        /// <summary>
        /// Welding lies in WeldingSegment and Cutting has no segment, so segment-based applying can
        /// reach Welding only.
        /// </summary>
        private static readonly Guid ProductA = Guid.NewGuid(), ProductB = Guid.NewGuid(), Welding = Guid.NewGuid(), Cutting = Guid.NewGuid(), WeldingSegment = Guid.NewGuid();

        /// <summary>
        /// The aluminium formula has Sort 2, with Cutting (Sort 1) before Welding (Sort 2) in its
        /// route. The steel formula has Sort 1, only product B and an empty route.
        /// </summary>
        private readonly IFormulaProvider _provider = new ServiceCollection().TryAddFormulaManagement(options =>
        {
            options.MockFormulaModels.Add(new FormulaModel
            {
                Id = Guid.NewGuid(), Name = "铝板配方", Code = "F-AL", Sort = 2,
                Formula2Products = new List<Formula2ProductModel> { new Formula2ProductModel { ProductId = ProductA, ProductName = "铝板" } },
                Formula2WorkSections = new List<Formula2WorkSectionModel>
                {
                    new Formula2WorkSectionModel { Id = Guid.NewGuid(), WorkSectionId = Welding, WorkSectionName = "焊接", Sort = 2, ProductionLineSegmentId = WeldingSegment, ProductionLineSegmentName = "焊接段" },
                    new Formula2WorkSectionModel { Id = Guid.NewGuid(), WorkSectionId = Cutting, WorkSectionName = "切割", Sort = 1 },
                },
            });
            options.MockFormulaModels.Add(new FormulaModel
            {
                Id = Guid.NewGuid(), Name = "钢板配方", Code = "F-ST", Sort = 1,
                Formula2Products = new List<Formula2ProductModel> { new Formula2ProductModel { ProductId = ProductB } },
                Formula2WorkSections = new List<Formula2WorkSectionModel>(),
            });
        }).BuildServiceProvider().GetRequiredService<IFormulaProvider>();

        /// <summary>
        /// Each call adds a current version to product A's formula with one Welding row (温度
        /// 200–300). This takes the flag from any earlier version, and a repeated name throws.
        /// </summary>
        private async Task<FormulaVersionModel> CreateCurrentVersionAsync(string name)
        {
            var formula = (await _provider.GetFormulaAsync(ProductA))!;
            return await _provider.CreateFormulaVersionAsync(new FormulaVersionModel
            {
                FormulaId = formula.Id, Name = name, IsCurrentVersion = true,
                FormulaVersion2FormulaParameters = new List<FormulaVersion2FormulaParameterModel>(),
                FormulaVersion2ProcessParameters = new List<FormulaVersion2ProcessParameterModel>
                {
                    new FormulaVersion2ProcessParameterModel { WorkSectionId = Welding, ParameterId = "温度", Upper = 300, Lower = 200 },
                },
            });
        }

        [Fact]
        public async Task FindFormulas()
        {
            // "板配方" is a substring of both names, and Sort 1 before 2 puts 钢板配方 first, so
            // formulas[1] is the aluminium formula.
            var formulas = await _provider.GetFormulasAsync(new GetFormulasRequest { FormulaName = "板配方" }, includeDetails: true);
            Assert.Equal(new[] { "钢板配方", "铝板配方" }, formulas.Select(e => e.Name));
            // Product A and Welding together match only the aluminium formula.
            Assert.Single(await _provider.GetFormulasAsync(new GetFormulasRequest { ProductIds = new List<Guid> { ProductA }, WorkSectionId = Welding }));
            // Filters combine with AND, so the right code and an unknown work section give
            // nothing.
            Assert.Empty(await _provider.GetFormulasAsync(new GetFormulasRequest { FormulaCode = "F-AL", WorkSectionId = Guid.NewGuid() }));

            var aluminium = formulas[1];
            // Renaming the returned formula must not reach the stored one, which is checked next.
            aluminium.Name = "改名";
            Assert.Equal("铝板配方", (await _provider.GetByAsync(aluminium.Id))!.Name);
            Assert.Equal(aluminium.Id, (await _provider.GetFormulaAsync(ProductA))!.Id);
            Assert.Equal(aluminium.Id, (await _provider.GetFormulaByNameAsync("铝板配方"))!.Id);
            Assert.Equal(aluminium.Id, (await _provider.GetFormulaByCode("F-AL"))!.Id);
            Assert.Null(await _provider.GetFormulaAsync(Guid.NewGuid()));
        }

        [Fact]
        public async Task FindFormulas_WithoutDetails_LeavesRowsOut()
        {
            // Without includeDetails, both row lists of the result are null, not empty.
            var formula = (await _provider.GetFormulasAsync(new GetFormulasRequest { ProductIds = new List<Guid> { ProductA } })).Single();
            Assert.Null(formula.Formula2Products);
            Assert.Null(formula.Formula2WorkSections);
        }

        [Fact]
        public async Task MaintainFormulas()
        {
            // No ids are given, so CreateAsync must assign the formula id and the row id and link
            // the row to the formula.
            var created = await _provider.CreateAsync(new FormulaModel
            {
                Name = "铜板配方", Code = "F-CU",
                Formula2Products = new List<Formula2ProductModel>(),
                Formula2WorkSections = new List<Formula2WorkSectionModel> { new Formula2WorkSectionModel { WorkSectionId = Welding } },
            });
            // The row is read from the caller's object, which CreateAsync filled in; its Id is
            // what UpdateFormula2WorkSectionAsync looks up below.
            var row = created.Formula2WorkSections.Single();
            Assert.NotEqual(Guid.Empty, created.Id);
            Assert.Equal(created.Id, row.FormulaId);

            created.Remark = "已修改";
            await _provider.UpdateAsync(created);
            // The new row model has no Id; the provider sets it to row.Id, so the stored formula
            // still holds exactly one row.
            await _provider.UpdateFormula2WorkSectionAsync(row.Id, new Formula2WorkSectionModel { WorkSectionId = Welding, SOPName = "焊接SOP" });
            var stored = (await _provider.GetFormulaByCode("F-CU"))!;
            Assert.Equal("已修改", stored.Remark);
            Assert.Equal("焊接SOP", stored.Formula2WorkSections.Single().SOPName);

            // Unknown ids throw for both the formula update and the row update.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.UpdateAsync(new FormulaModel { Id = Guid.NewGuid() }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.UpdateFormula2WorkSectionAsync(Guid.NewGuid(), new Formula2WorkSectionModel()));
        }

        [Fact]
        public async Task FormulaVersions_CurrentVersionMovesAndNamesStayUnique()
        {
            var first = await CreateCurrentVersionAsync("V1");
            // The version id must be stamped onto the caller's parameter rows.
            Assert.Equal(first.Id, first.FormulaVersion2ProcessParameters.Single().FormulaVersionId);
            var second = await CreateCurrentVersionAsync("V2");

            // After V2 is created, V2 is current. With details it has its single Welding row;
            // without details the lists are null.
            var current = (await _provider.GetFormulaCurrentVersionByProductIdAsync(ProductA, includeDetails: true))!;
            Assert.Equal(second.Id, current.Id);
            Assert.Single(current.FormulaVersion2ProcessParameters);
            Assert.Null((await _provider.GetFormulaCurrentVersionAsync(second.FormulaId))!.FormulaVersion2ProcessParameters);
            // V1 lost its flag when V2 became current.
            Assert.False((await _provider.GetFormulaVersionAsync(ProductA, "V1"))!.IsCurrentVersion);

            first.IsCurrentVersion = true;
            // Saving V1 with the flag set moves "current" back to V1.
            await _provider.UpdateFormulaVersionAsync(first.Id, first);
            Assert.Equal(first.Id, (await _provider.GetFormulaCurrentVersionAsync(first.FormulaId))!.Id);

            // "V2" already exists for this formula, so the create throws; a version for an unknown
            // formula throws as well.
            await Assert.ThrowsAsync<InvalidOperationException>(() => CreateCurrentVersionAsync("V2"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.CreateFormulaVersionAsync(new FormulaVersionModel { FormulaId = Guid.NewGuid(), Name = "V1" }));
        }

        [Fact]
        public async Task ProcessRoute()
        {
            await CreateCurrentVersionAsync("V1");
            var route = await _provider.GetProcessRouteAsync(ProductA, includeFormulaDetails: true);
            // Route order follows Sort: Cutting (1) then Welding (2), so route[1] is Welding with
            // the 300 upper limit.
            Assert.Equal(new[] { Cutting, Welding }, route.Select(e => e.Id));
            Assert.Equal(300, route[1].Formula2ProcessParameterModels.Single().Upper);
            // Without details the parameter list is empty rather than null, and an unknown product
            // gives an empty route.
            Assert.Empty((await _provider.GetProcessRouteAsync(ProductA))[1].Formula2ProcessParameterModels);
            Assert.Empty(await _provider.GetProcessRouteAsync(Guid.NewGuid()));
        }

        [Fact]
        public async Task ApplyFormula_AndUsage()
        {
            var formulaId = (await _provider.GetFormulaAsync(ProductA))!.Id;
            // Before anything is applied, the formula is not in use.
            Assert.False((await _provider.IsUsing(new[] { formulaId })).Item1);
            await CreateCurrentVersionAsync("V1");
            var applysRequest = new GeFormulaApplysRequest { WorkSectionIds = new List<Guid> { Welding, Cutting } };

            // An unknown segment matches no work section, and the segment overload returns without
            // error or record.
            await _provider.ApplyFormulaAsync(ProductA, new List<Guid> { Guid.NewGuid() });
            Assert.Empty(await _provider.GetFormulaApplysAsync(applysRequest));
            // Only Welding has WeldingSegment, so one record appears carrying the segment name.
            await _provider.ApplyFormulaAsync(ProductA, new List<Guid> { WeldingSegment });
            Assert.Equal("焊接段", (await _provider.GetFormulaApplysAsync(applysRequest)).Single().ProductionLineSegmentName);
            // Applying directly to Welding overwrites its record, so there is still a single
            // record, now showing V1 and the product name.
            await _provider.ApplyFormulaAsync(ProductA, Welding);
            var apply = (await _provider.GetFormulaApplysAsync(applysRequest)).Single();
            Assert.Equal(("焊接", "铝板配方", "V1", "铝板"), (apply.WorkSectionName, apply.FormulaName, apply.FormulaVersionName, apply.ProductName));

            await CreateCurrentVersionAsync("V2");
            // After V2 becomes current, the test expects both route sections to hold a V2 record
            // and the stored formula to be marked applied.
            await _provider.ApplyFormulaAsync(ProductA, CancellationToken.None);
            var applys = await _provider.GetFormulaApplysAsync(applysRequest);
            Assert.Equal(new[] { "V2", "V2" }, applys.Select(e => e.FormulaVersionName));
            Assert.True((await _provider.GetByAsync(formulaId))!.IsApplied);
            // The test expects the usage result to name the formula and 焊接.
            Assert.Equal((true, "铝板配方", "焊接"), await _provider.IsUsing(new[] { formulaId }));

            // A work section outside the route throws, and so does a product with no formula.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.ApplyFormulaAsync(ProductA, Guid.NewGuid()));
            await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.ApplyFormulaAsync(Guid.NewGuid(), CancellationToken.None));
        }

        [Fact]
        public async Task ApplyFormula_WithoutCurrentVersion_IsRefusedUnlessNotCheck()
        {
            // With no current version, applying throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.ApplyFormulaAsync(ProductA, Welding));

            // With notCheck the record is still written, but with a null version id.
            await _provider.ApplyFormulaAsync(ProductA, Welding, notCheck: true);
            var apply = (await _provider.GetFormulaApplysAsync(new GeFormulaApplysRequest { WorkSectionIds = new List<Guid> { Welding } })).Single();
            Assert.Null(apply.FormulaVersionId);
        }

        /// <summary>
        /// Used only as the host's own registration, which TryAddFormulaManagement must not
        /// replace.
        /// </summary>
        private class HostFormulaProvider : IFormulaProvider
        {
        }
    }
}
