/*
 * Keeps formulas, formula versions and applied formulas in memory, and answers the provider's
 * calls from those collections. Formulas start as Clone() results of the options'
 * MockFormulaModels. Versions and applied records start empty and are filled by the version
 * methods and the ApplyFormulaAsync overloads. A product finds its formula through
 * Formula2Products, and that formula's Formula2WorkSections ordered by Sort form the process
 * route. The version flagged IsCurrentVersion supplies the process parameters and is what gets
 * applied, so a current version must exist before applying unless notCheck is set. Formula and
 * version lookups return Clone() or CopyFormulaVersion results, but GetFormulaApplysAsync returns
 * the stored apply records themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace TALDAREN.Plugin.FormulaManagement.Abstractions.Implements
{
    /// <summary>
    /// 默认的配方管理实现：配方来自选项中的 MockFormulaModels，配方版本与已下发的配方保存在内存中
    /// </summary>
    public class DefaultFormulaProvider : IFormulaProvider
    {
        /// <summary>
        /// Working list of formulas. CreateAsync, UpdateAsync and UpdateFormula2WorkSectionAsync
        /// change it, and ApplyFormula sets IsApplied on its entries.
        /// </summary>
        private readonly List<Models.Formulas.FormulaModel> _formulas;
        /// <summary>
        /// Versions of all formulas in one list, told apart by FormulaId; SaveFormulaVersion keeps
        /// at most one entry per FormulaId flagged IsCurrentVersion.
        /// </summary>
        private readonly List<Models.FormulaVersions.FormulaVersionModel> _formulaVersions = new List<Models.FormulaVersions.FormulaVersionModel>();

        /// <summary>
        /// 已下发的配方，按工序Id
        /// </summary>
        private readonly Dictionary<Guid, Models.FormulaApply.FormulaApplyModel> _formulaApplys = new Dictionary<Guid, Models.FormulaApply.FormulaApplyModel>();

        public DefaultFormulaProvider(IOptions<TALDARENPluginFormulaManagementOptions> options)
        {
            // options.Value is read once here, so formulas added to the options after construction
            // are not seen.
            _formulas = options.Value.MockFormulaModels.Select(e => e.Clone()).ToList();
        }

        /// <summary>
        /// 获取工艺路线
        /// </summary>
        public Task<List<Models.WorkSectionWeakModel>> GetProcessRouteAsync(Guid? productId, CancellationToken cancellationToken = default)
        {
            // Passes includeFormulaDetails false, so every route item's
            // Formula2ProcessParameterModels comes back as an empty list.
            return GetProcessRouteAsync(productId, false, cancellationToken);
        }

        /// <summary>
        /// 获取工艺路线
        /// </summary>
        public Task<List<Models.WorkSectionWeakModel>> GetProcessRouteAsync(Guid? productId, bool includeFormulaDetails, CancellationToken cancellationToken = default)
        {
            // A null productId and a product with no formula both lead to GetProcessRoute(null,
            // …), which gives an empty route.
            return Task.FromResult(GetProcessRoute(productId.HasValue ? FindFormulaByProduct(productId.Value) : null, includeFormulaDetails));
        }

        /// <summary>
        /// 获取配方列表
        /// </summary>
        public Task<List<Models.Formulas.FormulaModel>> GetFormulasAsync(Models.Formulas.GetFormulasRequest request, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            // Each filter below narrows the query only when it is set, and set filters combine
            // with AND; null or empty lists and strings are ignored.
            var query = _formulas.AsEnumerable();
            if (request.FormulaIds?.Count > 0)
                query = query.Where(e => request.FormulaIds.Contains(e.Id));
            if (request.ProductIds?.Count > 0)
                query = query.Where(e => e.Formula2Products?.Any(p => request.ProductIds.Contains(p.ProductId)) == true);
            if (!string.IsNullOrEmpty(request.FormulaName))
                query = query.Where(e => e.Name?.Contains(request.FormulaName) == true);
            if (!string.IsNullOrEmpty(request.FormulaCode))
                query = query.Where(e => e.Code?.Contains(request.FormulaCode) == true);
            // A formula with no Formula2WorkSections rows never passes the work section or SOP
            // filters.
            if (request.WorkSectionId.HasValue)
                query = query.Where(e => e.Formula2WorkSections?.Any(w => w.WorkSectionId == request.WorkSectionId) == true);
            if (request.SOPId.HasValue)
                query = query.Where(e => e.Formula2WorkSections?.Any(w => w.SOPId == request.SOPId) == true);

            // OrderBy is stable, so formulas with equal Sort keep their list order. Each result is
            // a Clone(); without details both row lists are set to null on that copy, not to empty
            // lists.
            return Task.FromResult(query.OrderBy(e => e.Sort).Select(e =>
            {
                var model = e.Clone();
                if (!includeDetails)
                {
                    model.Formula2Products = null!;
                    model.Formula2WorkSections = null!;
                }
                return model;
            }).ToList());
        }

        /// <summary>
        /// 通过产品型号获取产品配方
        /// </summary>
        public Task<Models.Formulas.FormulaModel?> GetFormulaAsync(Guid productId, CancellationToken cancellationToken = default)
        {
            // Returns the first formula in list order whose products include productId, or null
            // when none does; when several formulas share a product, the earlier one wins.
            return Task.FromResult(FindFormulaByProduct(productId)?.Clone());
        }

        /// <summary>
        /// 通过配方Id获取配方
        /// </summary>
        public Task<Models.Formulas.FormulaModel?> GetByAsync(Guid formulaId, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(_formulas.FirstOrDefault(e => e.Id == formulaId)?.Clone());
        }

        /// <summary>
        /// 通过配方名称获取产品配方
        /// </summary>
        public Task<Models.Formulas.FormulaModel?> GetFormulaByNameAsync(string formulaName, CancellationToken cancellationToken = default)
        {
            // Exact name match, first entry wins; CreateAsync does not check names for duplicates.
            return Task.FromResult(_formulas.FirstOrDefault(e => e.Name == formulaName)?.Clone());
        }

        /// <summary>
        /// 通过配方编号获取产品配方
        /// </summary>
        public Task<Models.Formulas.FormulaModel?> GetFormulaByCode(string formulaCode, CancellationToken cancellationToken = default)
        {
            // Exact code match, first entry wins; CreateAsync does not check codes for duplicates.
            return Task.FromResult(_formulas.FirstOrDefault(e => e.Code == formulaCode)?.Clone());
        }

        /// <summary>
        /// 通过产品型号获取产品的配方最新版本
        /// </summary>
        public Task<Models.FormulaVersions.FormulaVersionModel?> GetFormulaCurrentVersionByProductIdAsync(Guid productId, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            var formula = FindFormulaByProduct(productId);
            // Gives null both when the product has no formula and when its formula has no current
            // version, so callers cannot tell the two cases apart.
            return Task.FromResult(CopyFormulaVersion(formula is null ? null : FindCurrentVersion(formula.Id), includeDetails));
        }

        /// <summary>
        /// 获取配方的当前版本
        /// </summary>
        public Task<Models.FormulaVersions.FormulaVersionModel?> GetFormulaCurrentVersionAsync(Guid formulaId, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(CopyFormulaVersion(FindCurrentVersion(formulaId), includeDetails));
        }

        /// <summary>
        /// 获取配方的指定版本
        /// </summary>
        public Task<Models.FormulaVersions.FormulaVersionModel?> GetFormulaVersionAsync(Guid productId, string formulaVersionName, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            var formula = FindFormulaByProduct(productId);
            // The version name must match exactly and belong to the formula found for the product.
            return Task.FromResult(CopyFormulaVersion(_formulaVersions.FirstOrDefault(e => e.FormulaId == formula?.Id && e.Name == formulaVersionName), includeDetails));
        }

        /// <summary>
        /// 应用产品到某个工序
        /// </summary>
        public Task ApplyFormulaAsync(Guid productId, Guid workSectionId, bool notCheck = false, CancellationToken cancellationToken = default)
        {
            // Route items carry WorkSectionId as their Id, so workSectionId is matched against the
            // work section and not the row Id. checkWorkSection true makes an id outside the route
            // throw unless notCheck is set.
            ApplyFormula(productId, e => e.Id == workSectionId, true, notCheck);
            return Task.CompletedTask;
        }

        /// <summary>
        /// 下发/应用配方到段
        /// </summary>
        public Task ApplyFormulaAsync(Guid productId, List<Guid>? segmentIds = null, CancellationToken cancellationToken = default, bool notCheck = false)
        {
            // A null segmentIds selects every work section in the route. A list selects only
            // sections whose ProductionLineSegmentId is in it, so a section without a segment is
            // never picked. When nothing matches, nothing is written and no error is raised,
            // because checkWorkSection is false.
            ApplyFormula(productId, e => segmentIds is null || e.ProductionLineSegmentId.HasValue && segmentIds.Contains(e.ProductionLineSegmentId.Value), false, notCheck);
            return Task.CompletedTask;
        }

        /// <summary>
        /// 获取已下发的配方
        /// </summary>
        public Task<List<Models.FormulaApply.FormulaApplyModel>> GetFormulaApplysAsync(Models.Formulas.GeFormulaApplysRequest request, CancellationToken cancellationToken = default)
        {
            // A null or empty WorkSectionIds gives an empty list rather than all records. The
            // stored records are returned, so changes made to them reach the provider's state.
            return Task.FromResult(_formulaApplys.Values.Where(e => request.WorkSectionIds?.Contains(e.WorkSectionId) == true).ToList());
        }

        /// <summary>
        /// 是否被其他业务引用的校验：配方已下发到工序即为引用
        /// </summary>
        public Task<(bool, string?, string?)> IsUsing(IEnumerable<Guid> formulaIds)
        {
            // Only records with a FormulaId count. When several records match, the first one
            // enumerated decides which formula and work section names come back.
            var apply = _formulaApplys.Values.FirstOrDefault(e => e.FormulaId.HasValue && formulaIds.Contains(e.FormulaId.Value));
            return Task.FromResult<(bool, string?, string?)>(apply is null ? (false, null, null) : (true, apply.FormulaName, apply.WorkSectionName));
        }

        /// <summary>
        /// 修改工序维度配方
        /// </summary>
        public Task UpdateFormula2WorkSectionAsync(Guid id, Models.Formulas.Formula2WorkSectionModel model)
        {
            // Searches all formulas for the row id and uses the first formula holding it; an
            // unknown id throws before anything changes.
            var formula = _formulas.FirstOrDefault(e => e.Formula2WorkSections?.Any(w => w.Id == id) == true)
                ?? throw new InvalidOperationException($"工序维度配方不存在：{id}");
            // Writes the row id and owner onto the caller's model, so the stored row keeps both
            // whatever the caller sent.
            model.Id = id;
            model.FormulaId = formula.Id;
            // Replaces the row at the same index; the route order still comes from Sort, so a
            // changed Sort moves the section.
            formula.Formula2WorkSections[formula.Formula2WorkSections.FindIndex(e => e.Id == id)] = model.Clone()!;
            return Task.CompletedTask;
        }

        public Task<Models.Formulas.FormulaModel> CreateAsync(Models.Formulas.FormulaModel formula)
        {
            // Guid.Empty means an id must be assigned. A supplied Id is kept, and nothing checks
            // for an existing formula with the same Id, Name or Code.
            if (formula.Id == Guid.Empty)
                formula.Id = Guid.NewGuid();
            // A null row list is skipped. Each row is linked to this formula and gets its own id
            // when it has none.
            foreach (var product in formula.Formula2Products ?? new List<Models.Formulas.Formula2ProductModel>())
            {
                product.FormulaId = formula.Id;
                if (product.Id == Guid.Empty)
                    product.Id = Guid.NewGuid();
            }
            foreach (var workSection in formula.Formula2WorkSections ?? new List<Models.Formulas.Formula2WorkSectionModel>())
            {
                workSection.FormulaId = formula.Id;
                if (workSection.Id == Guid.Empty)
                    workSection.Id = Guid.NewGuid();
            }
            // A Clone() is stored, and the caller's object, now carrying the assigned ids, is
            // returned.
            _formulas.Add(formula.Clone());
            return Task.FromResult(formula);
        }

        public Task<Models.Formulas.FormulaModel> UpdateAsync(Models.Formulas.FormulaModel formula)
        {
            // Replaces the whole stored entry, so every field of the caller's object, IsApplied
            // included, overwrites the stored value. An unknown Id throws.
            var index = _formulas.FindIndex(e => e.Id == formula.Id);
            if (index < 0)
                throw new InvalidOperationException($"配方不存在：{formula.Id}");
            _formulas[index] = formula.Clone();
            return Task.FromResult(formula);
        }

        public Task<Models.FormulaVersions.FormulaVersionModel> CreateFormulaVersionAsync(Models.FormulaVersions.FormulaVersionModel formulaVersion, bool validate = true)
        {
            // A supplied Id is kept; if it matches an existing version, SaveFormulaVersion
            // replaces that version instead of adding one.
            if (formulaVersion.Id == Guid.Empty)
                formulaVersion.Id = Guid.NewGuid();
            return Task.FromResult(SaveFormulaVersion(formulaVersion, validate));
        }

        public Task<Models.FormulaVersions.FormulaVersionModel> UpdateFormulaVersionAsync(Guid id, Models.FormulaVersions.FormulaVersionModel formulaVersion, bool validate = true)
        {
            // Existence is checked before id is written onto the caller's object;
            // SaveFormulaVersion then replaces the stored version with that id.
            if (!_formulaVersions.Any(e => e.Id == id))
                throw new InvalidOperationException($"配方版本不存在：{id}");
            formulaVersion.Id = id;
            return Task.FromResult(SaveFormulaVersion(formulaVersion, validate));
        }

        private Models.Formulas.FormulaModel? FindFormulaByProduct(Guid productId)
        {
            return _formulas.FirstOrDefault(e => e.Formula2Products?.Any(p => p.ProductId == productId) == true);
        }

        private Models.FormulaVersions.FormulaVersionModel? FindCurrentVersion(Guid formulaId)
        {
            // Takes the first flagged version; SaveFormulaVersion leaves at most one flagged
            // version per formula.
            return _formulaVersions.FirstOrDefault(e => e.FormulaId == formulaId && e.IsCurrentVersion);
        }

        /// <summary>
        /// 配方版本的副本，不含明细时两个参数列表为空
        /// </summary>
        private static Models.FormulaVersions.FormulaVersionModel? CopyFormulaVersion(Models.FormulaVersions.FormulaVersionModel? formulaVersion, bool includeDetails)
        {
            // Without details both parameter lists are null, not empty. With details, ToList
            // builds new lists holding the same parameter row objects.
            return formulaVersion is null ? null : new Models.FormulaVersions.FormulaVersionModel
            {
                Id = formulaVersion.Id,
                FormulaId = formulaVersion.FormulaId,
                Name = formulaVersion.Name,
                Remark = formulaVersion.Remark,
                IsCurrentVersion = formulaVersion.IsCurrentVersion,
                Sort = formulaVersion.Sort,
                FormulaVersion2ProcessParameters = includeDetails ? formulaVersion.FormulaVersion2ProcessParameters?.ToList()! : null!,
                FormulaVersion2FormulaParameters = includeDetails ? formulaVersion.FormulaVersion2FormulaParameters?.ToList()! : null!,
            };
        }

        /// <summary>
        /// 保存配方版本：校验配方存在、版本名称不重复；设为当前版本时，同一配方的其他版本不再是当前版本
        /// </summary>
        private Models.FormulaVersions.FormulaVersionModel SaveFormulaVersion(Models.FormulaVersions.FormulaVersionModel formulaVersion, bool validate)
        {
            // With validate false, both checks are skipped, so a version may point at a formula
            // that does not exist or repeat a name.
            if (validate)
            {
                if (!_formulas.Any(e => e.Id == formulaVersion.FormulaId))
                    throw new InvalidOperationException($"配方不存在：{formulaVersion.FormulaId}");
                // The version's own Id is excluded, so updating a version under its unchanged name
                // passes. Creating a second "V2" for the same formula throws.
                if (_formulaVersions.Any(e => e.FormulaId == formulaVersion.FormulaId && e.Id != formulaVersion.Id && e.Name == formulaVersion.Name))
                    throw new InvalidOperationException($"配方版本名称已存在：{formulaVersion.Name}");
            }

            // Stamps the version id onto the caller's parameter rows; the stored copy gets these
            // same row objects.
            formulaVersion.FormulaVersion2FormulaParameters?.ForEach(e => e.FormulaVersionId = formulaVersion.Id);
            formulaVersion.FormulaVersion2ProcessParameters?.ForEach(e => e.FormulaVersionId = formulaVersion.Id);
            // Clears the flag on every version of the formula before the new copy is added, so
            // only the new copy keeps it. Saving with the flag false does not promote another
            // version, so turning the current version off leaves the formula with no current
            // version.
            if (formulaVersion.IsCurrentVersion)
                _formulaVersions.Where(e => e.FormulaId == formulaVersion.FormulaId).ToList().ForEach(e => e.IsCurrentVersion = false);

            // RemoveAll followed by Add keeps one entry per Id; the saved version moves to the end
            // of the list.
            _formulaVersions.RemoveAll(e => e.Id == formulaVersion.Id);
            _formulaVersions.Add(CopyFormulaVersion(formulaVersion, true)!);
            return formulaVersion;
        }

        /// <summary>
        /// 配方的工序按排序组成工艺路线，包含配方明细时带上当前版本中该工序的工艺参数
        /// </summary>
        private List<Models.WorkSectionWeakModel> GetProcessRoute(Models.Formulas.FormulaModel? formula, bool includeFormulaDetails)
        {
            // A null formula or a formula without rows gives an empty route.
            if (formula?.Formula2WorkSections is null)
                return new List<Models.WorkSectionWeakModel>();

            // The current version is looked up only when parameters are wanted.
            var formulaVersion = includeFormulaDetails ? FindCurrentVersion(formula.Id) : null;
            // Items follow the rows' Sort, and each item's Id is the WorkSectionId. Example:
            // Welding with Sort 2 and Cutting with Sort 1 give [Cutting, Welding]. Welding then
            // carries 温度 200~300 from the current version, and Cutting gets an empty list.
            return formula.Formula2WorkSections.OrderBy(e => e.Sort).Select(e => new Models.WorkSectionWeakModel
            {
                Id = e.WorkSectionId,
                ProductionLineSegmentId = e.ProductionLineSegmentId,
                ProductionLineSegmentName = e.ProductionLineSegmentName,
                Code = e.WorkSectionCode,
                Name = e.WorkSectionName,
                Formula2ProcessParameterModels = formulaVersion?.FormulaVersion2ProcessParameters?
                    .Where(p => p.WorkSectionId == e.WorkSectionId)
                    .Select(p => new Models.Formulas.Formula2ProcessParameterModel { ParameterId = p.ParameterId, Upper = p.Upper, Lower = p.Lower })
                    .ToList() ?? new List<Models.Formulas.Formula2ProcessParameterModel>(),
            }).ToList();
        }

        /// <summary>
        /// 将产品配方的当前版本下发到工艺路线中符合条件的工序；notCheck 时不校验配方、当前版本与工序
        /// </summary>
        private void ApplyFormula(Guid productId, Func<Models.WorkSectionWeakModel, bool> predicate, bool checkWorkSection, bool notCheck)
        {
            // Lookups run before the checks, so with notCheck the records can still be written
            // with whatever exists.
            var formula = FindFormulaByProduct(productId);
            var formulaVersion = formula is null ? null : FindCurrentVersion(formula.Id);
            // The route is built without details because applying copies names and ids only, not
            // parameters.
            var workSections = GetProcessRoute(formula, false).Where(predicate).ToList();
            // Checks run in this order: formula, then current version, then (only for the single
            // work section overload) a matching work section.
            if (!notCheck)
            {
                if (formula is null)
                    throw new InvalidOperationException($"产品未关联配方：{productId}");
                if (formulaVersion is null)
                    throw new InvalidOperationException($"配方[{formula.Name}]没有当前版本");
                if (checkWorkSection && workSections.Count == 0)
                    throw new InvalidOperationException($"工序不在配方[{formula.Name}]的工艺路线中");
            }
            // Reached with notCheck, or by the segment overload when nothing matches; either way
            // nothing is written.
            if (formula is null || workSections.Count == 0)
                return;

            // First cannot miss, because the formula was found through this very product.
            var product = formula.Formula2Products.First(e => e.ProductId == productId);
            foreach (var workSection in workSections)
            {
                // Keyed by work section id, so applying again to the same section overwrites its
                // record: one record per section, last write wins. With notCheck and no current
                // version, the version id and name are null. The ! operators do not stop nulls: a
                // section without a segment stores a null segment name.
                _formulaApplys[workSection.Id] = new Models.FormulaApply.FormulaApplyModel
                {
                    WorkSectionId = workSection.Id,
                    ProductionLineSegmentName = workSection.ProductionLineSegmentName!,
                    WorkSectionName = workSection.Name!,
                    WorkSectionCode = workSection.Code,
                    FormulaVersionId = formulaVersion?.Id,
                    FormulaId = formula.Id,
                    FormulaCode = formula.Code,
                    FormulaName = formula.Name,
                    FormulaVersionName = formulaVersion?.Name,
                    ProductId = productId,
                    ProductName = product.ProductName,
                    ProductModel = product.ProductModel,
                };
            }
            // Only ever set to true here; a later UpdateAsync with a caller's object can overwrite
            // it.
            formula.IsApplied = true;
        }
    }
}
