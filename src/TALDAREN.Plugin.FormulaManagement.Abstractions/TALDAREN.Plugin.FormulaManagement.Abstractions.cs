/*
 * Registers the formula-management service and defines its contract. TryAddFormulaManagement
 * registers DefaultFormulaProvider as the singleton IFormulaProvider and sets up an options object
 * holding mock formulas and lists of extra-property definitions. IFormulaProvider gives each
 * member a default body that returns an empty list, null, a completed task or a fixed not-in-use
 * tuple, so an implementation overrides only what it supports. The single-argument
 * ApplyFormulaAsync forwards to the segment overload, while the other overloads stand alone.
 * Feature names are built by joining constant prefixes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TALDAREN.Plugin.FormulaManagement.Abstractions
{
    public class TALDARENPluginFormulaManagementAbstractionsModule
    {
    }

    public static class TALDARENPluginFormulaManagementExtensions
    {
        /// <summary>
        /// TryAddSingleton leaves an earlier IFormulaProvider registration in place, so a provider
        /// registered before this call wins and calling it twice keeps the first provider.
        /// </summary>
        public static IServiceCollection TryAddFormulaManagement(this IServiceCollection services, Action<TALDARENPluginFormulaManagementOptions>? setupAction = null)
        {
            services.TryAddSingleton<IFormulaProvider, Implements.DefaultFormulaProvider>();

            // With no action, an empty Configure delegate is registered, so the options resolve
            // with their initial values, which are empty lists.
            if (setupAction is null)
            {
                services.AddOptions().Configure<TALDARENPluginFormulaManagementOptions>(options => { });
            }
            else
            {
                // PostConfigure actions run after every Configure delegate for this options type,
                // so this action sees, and can override, values set elsewhere; each call with an
                // action adds another one, run in order of registration.
                services.AddOptions().PostConfigure(setupAction);
            }

            return services;
        }
    }

    public class TALDARENPluginFormulaManagementFeatures
    {
        /// <summary>
        /// Both public names come from this prefix: GroupName is "LMES.FormulaManagement" and
        /// Enable is "LMES.FormulaManagement.Enable".
        /// </summary>
        const string Prefix = "LMES";
        /// <summary>
        /// 配方管理
        /// </summary>
        public const string GroupName = Prefix + ".FormulaManagement";
        /// <summary>
        /// 配方管理
        /// </summary>
        public const string Enable = GroupName + ".Enable";
    }

    /// <summary>
    /// Every list starts empty, so the setup action can add to them without null checks.
    /// </summary>
    public class TALDARENPluginFormulaManagementOptions
    {
        public List<Models.Formulas.FormulaModel> MockFormulaModels { get; set; } = new List<Models.Formulas.FormulaModel>();
        public List<MesSuite.Abstractions.Models.ExtraProperty> FormulaExtraProperties { get; set; } = new List<MesSuite.Abstractions.Models.ExtraProperty>();
        public List<MesSuite.Abstractions.Models.ExtraProperty> FormulaVersion2FormulaParameterExtraProperties { get; set; } = new List<MesSuite.Abstractions.Models.ExtraProperty>();
        public List<MesSuite.Abstractions.Models.ExtraProperty> FormulaVersion2ProcessParameterExtraProperties { get; set; } = new List<MesSuite.Abstractions.Models.ExtraProperty>();
    }


    /// <summary>
    /// 配方管理 工艺编辑
    /// </summary>
    public interface IFormulaProvider
    {
        /// <summary>
        /// 获取工艺路线
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<List<Models.WorkSectionWeakModel>> GetProcessRouteAsync(Guid? productId, CancellationToken cancellationToken = default)
        {
            // Default body ignores productId and returns a new empty route.
            return Task.FromResult(new List<Models.WorkSectionWeakModel>());
        }

        /// <summary>
        /// 获取工艺路线
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="includeFormulaDetails"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<List<Models.WorkSectionWeakModel>> GetProcessRouteAsync(Guid? productId, bool includeFormulaDetails, CancellationToken cancellationToken = default)
        {
            // This overload does not forward to the one without includeFormulaDetails, so an
            // implementation must override each overload it wants to support.
            return Task.FromResult(new List<Models.WorkSectionWeakModel>());
        }


        /// <summary>
        /// 获取配方列表
        /// </summary>
        /// <param name="request"></param>
        /// <param name="includeDetails"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<List<Models.Formulas.FormulaModel>> GetFormulasAsync(Models.Formulas.GetFormulasRequest request, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            // Default body ignores the request and includeDetails and returns an empty list.
            return Task.FromResult(new List<Models.Formulas.FormulaModel>());
        }


        /// <summary>
        /// 通过产品型号获取产品配方
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Models.Formulas.FormulaModel?> GetFormulaAsync(Guid productId, CancellationToken cancellationToken = default)
        {
            // Default body completes with null, the same result a caller gets when no formula
            // matches.
            return Task.FromResult<Models.Formulas.FormulaModel?>(null);
        }

        /// <summary>
        /// 通过配方Id获取配方
        /// </summary>
        /// <param name="formulaId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Models.Formulas.FormulaModel?> GetByAsync(Guid formulaId, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<Models.Formulas.FormulaModel?>(null);
        }
        /// <summary>
        /// 通过配方名称获取产品配方
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Models.Formulas.FormulaModel?> GetFormulaByNameAsync(string formulaName, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<Models.Formulas.FormulaModel?>(null);
        }

        /// <summary>
        /// 通过配方编号获取产品配方
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Models.Formulas.FormulaModel?> GetFormulaByCode(string formulaCode, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<Models.Formulas.FormulaModel?>(null);
        }

        /// <summary>
        /// 通过产品型号获取产品的配方最新版本
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="includeDetails"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Models.FormulaVersions.FormulaVersionModel?> GetFormulaCurrentVersionByProductIdAsync(Guid productId, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<Models.FormulaVersions.FormulaVersionModel?>(null);
        }


        /// <summary>
        /// 获取配方的当前版本
        /// </summary>
        /// <param name="formulaId"></param>
        /// <param name="includeDetails"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Models.FormulaVersions.FormulaVersionModel?> GetFormulaCurrentVersionAsync(Guid formulaId, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<Models.FormulaVersions.FormulaVersionModel?>(null);
        }

        /// <summary>
        /// 获取配方的指定版本
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="formulaVersionName"></param>
        /// <param name="includeDetails"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Models.FormulaVersions.FormulaVersionModel?> GetFormulaVersionAsync(Guid productId, string formulaVersionName, bool includeDetails = false, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<Models.FormulaVersions.FormulaVersionModel?>(null);
        }

        /// <summary>
        /// 下发/应用配方到产品
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task ApplyFormulaAsync(Guid productId, CancellationToken cancellationToken = default)
        {
            // Positional null cannot convert to Guid, so this call binds to the segment overload
            // with no segments and notCheck false; overriding only that overload also covers this
            // entry point.
            return ApplyFormulaAsync(productId, null, cancellationToken, false);
        }


        /// <summary>
        /// 应用产品到某个工序
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="workSectionId"></param>
        /// <param name="notCheck"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task ApplyFormulaAsync(Guid productId, Guid workSectionId, bool notCheck = false, CancellationToken cancellationToken = default)
        {
            // No-op by default and independent of the other two ApplyFormulaAsync overloads.
            return Task.CompletedTask;
        }

        /// <summary>
        /// 下发/应用配方到段
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="segmentIds"></param>
        /// <param name="notCheck"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task ApplyFormulaAsync(Guid productId, List<Guid>? segmentIds = null, CancellationToken cancellationToken = default, bool notCheck = false)
        {
            // No-op by default; the single-argument overload also ends here unless this one is
            // overridden.
            return Task.CompletedTask;
        }

        /// <summary>
        /// 获取已下发的配方
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<List<Models.FormulaApply.FormulaApplyModel>> GetFormulaApplysAsync(Models.Formulas.GeFormulaApplysRequest request, CancellationToken cancellationToken = default)
        {
            // Default body ignores the request's work-section ids and returns an empty list.
            return Task.FromResult(new List<Models.FormulaApply.FormulaApplyModel>());
        }

        /// <summary>
        /// 是否被其他业务引用的校验
        /// </summary>
        /// <param name="formulaIds"></param>
        /// <returns></returns>
        public Task<(bool, string?, string?)> IsUsing(IEnumerable<Guid> formulaIds)
        {
            // Default reports not in use: the first item is false, the second null, and the third
            // a fixed message marking the default implementation.
            return Task.FromResult<(bool, string?, string?)>((false, null, "来源于默认实现"));
        }

        /// <summary>
        /// 修改工序维度配方
        /// </summary>
        /// <param name="id"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public Task UpdateFormula2WorkSectionAsync(Guid id, Models.Formulas.Formula2WorkSectionModel model)
        {
            // No-op by default; neither id nor model is read.
            return Task.CompletedTask;
        }


        public Task<Models.Formulas.FormulaModel> CreateAsync(Models.Formulas.FormulaModel formula)
        {
            // Default completes with null despite the non-nullable return type, so callers of an
            // unimplemented provider receive null.
            return Task.FromResult<Models.Formulas.FormulaModel>(null);
        }

        public Task<Models.Formulas.FormulaModel> UpdateAsync(Models.Formulas.FormulaModel formula)
        {
            return Task.FromResult<Models.Formulas.FormulaModel>(null);
        }


        /// <summary>
        /// Default ignores validate and completes with null rather than the created version.
        /// </summary>
        public Task<Models.FormulaVersions.FormulaVersionModel> CreateFormulaVersionAsync(Models.FormulaVersions.FormulaVersionModel formulaVersion, bool validate = true)
        {
            return Task.FromResult<Models.FormulaVersions.FormulaVersionModel>(null);
        }

        /// <summary>
        /// Default ignores id, the model and validate, and completes with null.
        /// </summary>
        public Task<Models.FormulaVersions.FormulaVersionModel> UpdateFormulaVersionAsync(Guid id, Models.FormulaVersions.FormulaVersionModel formulaVersion, bool validate = true)
        {
            return Task.FromResult<Models.FormulaVersions.FormulaVersionModel>(null);
        }
    }
}
