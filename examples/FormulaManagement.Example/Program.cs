// 示例：宿主注册配方管理（两个模拟配方），然后每项功能各调用一次并打印结果
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using TALDAREN.Plugin.FormulaManagement.Abstractions;
using TALDAREN.Plugin.FormulaManagement.Abstractions.Models.Formulas;
using TALDAREN.Plugin.FormulaManagement.Abstractions.Models.FormulaVersions;

// productId and weldingId link the first mock formula to its product and its welding work section,
// so the lookups by product and by work section further down find it.
var productId = Guid.NewGuid();
var weldingId = Guid.NewGuid();
var provider = new ServiceCollection().TryAddFormulaManagement(options =>
{
    options.MockFormulaModels.Add(new FormulaModel
    {
        Id = Guid.NewGuid(), Name = "铝板配方", Code = "F-AL",
        Formula2Products = new List<Formula2ProductModel> { new Formula2ProductModel { ProductId = productId, ProductName = "铝板" } },
        Formula2WorkSections = new List<Formula2WorkSectionModel> { new Formula2WorkSectionModel { Id = Guid.NewGuid(), WorkSectionId = weldingId, WorkSectionName = "焊接" } },
    });
    // This formula has no products or work sections, so product lookups never return it; it
    // appears only in the formula list.
    options.MockFormulaModels.Add(new FormulaModel { Id = Guid.NewGuid(), Name = "钢板配方", Code = "F-ST" });
}).BuildServiceProvider().GetRequiredService<IFormulaProvider>();

// An empty request applies no filter: all formulas come back ordered by Sort, without row details.
var formulas = await provider.GetFormulasAsync(new GetFormulasRequest());
Console.WriteLine($"配方：{string.Join("，", formulas.Select(e => $"{e.Code} {e.Name}"))}");
// The lookup gives null for a product with no formula; productId is linked to 铝板配方, so ! holds
// here.
var formula = (await provider.GetFormulaAsync(productId))!;
Console.WriteLine($"产品的配方：{formula.Name}");

// CreateAsync returns the caller's object with a new Id. The Remark change reaches the stored
// formula only through UpdateAsync, which replaces the whole entry.
var created = await provider.CreateAsync(new FormulaModel { Name = "铜板配方", Code = "F-CU" });
created.Remark = "新建后修改";
await provider.UpdateAsync(created);
Console.WriteLine($"新建的配方：{(await provider.GetFormulaByCode("F-CU"))!.Remark}");

// The version is flagged current because both the process parameters and applying use only the
// current version.
await provider.CreateFormulaVersionAsync(new FormulaVersionModel
{
    FormulaId = formula.Id, Name = "V1", IsCurrentVersion = true,
    FormulaVersion2FormulaParameters = new List<FormulaVersion2FormulaParameterModel>(),
    FormulaVersion2ProcessParameters = new List<FormulaVersion2ProcessParameterModel>
    {
        new FormulaVersion2ProcessParameterModel { WorkSectionId = weldingId, ParameterId = "温度", Upper = 300, Lower = 200 },
    },
});
Console.WriteLine($"当前版本：{(await provider.GetFormulaCurrentVersionByProductIdAsync(productId))!.Name}");

// includeFormulaDetails adds the current version's parameters for each work section, here 温度
// 200~300 for 焊接.
foreach (var workSection in await provider.GetProcessRouteAsync(productId, includeFormulaDetails: true))
    Console.WriteLine($"工艺路线：{workSection.Name} {string.Join("，", workSection.Formula2ProcessParameterModels.Select(e => $"{e.ParameterId} {e.Lower}~{e.Upper}"))}");

await provider.ApplyFormulaAsync(productId, CancellationToken.None);
foreach (var apply in await provider.GetFormulaApplysAsync(new GeFormulaApplysRequest { WorkSectionIds = new List<Guid> { weldingId } }))
    Console.WriteLine($"已下发：{apply.WorkSectionName} ← {apply.FormulaName} {apply.FormulaVersionName}");

// The applied record for 焊接 makes the formula count as used, so this prints true along with the
// formula and work section names.
Console.WriteLine($"是否被引用：{await provider.IsUsing(new[] { formula.Id })}");
