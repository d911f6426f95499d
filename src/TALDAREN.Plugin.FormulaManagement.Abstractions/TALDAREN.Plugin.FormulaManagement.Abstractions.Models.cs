/*
 * Plain data models for products, work sections, formulas, formula versions and their parameter
 * links, plus the request shapes used to query formulas and applied formulas. FormulaModel,
 * FormulaVersionModel and both formula-version parameter models derive from ExtensibleObject, so
 * they can carry extra properties beyond their declared members. The Clone methods on the link
 * models copy every field into a new instance, and FormulaModel.Clone builds on them to copy a
 * formula together with its product and work-section link lists. The distribute-type enum declares
 * no members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYC.Flow.Kernel;
using Volo.Abp.ObjectExtending;

namespace TALDAREN.Plugin.FormulaManagement.Abstractions.Models
{
    /// <summary>
    /// Lightweight product reference carrying only id, name and model.
    /// </summary>
    public class ProductWeakModel
    {
        public Guid Id { get; set; }
        public string? ProductName { get; set; }
        public string? ProductModel { get; set; }
    }
    /// <summary>
    /// One work section in a process route, with its line segment and the formula-level limits of
    /// its process parameters.
    /// </summary>
    public class WorkSectionWeakModel
    {
        public Guid Id { get; set; }
        public Guid? ProductionLineSegmentId { get; set; }
        public string? ProductionLineSegmentName { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Remark { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new instance can be filled without a null check; it is
        /// null only if a caller assigns null.
        /// </summary>
        public List<Formulas.Formula2ProcessParameterModel> Formula2ProcessParameterModels { get; set; } = new List<Formulas.Formula2ProcessParameterModel>();
    }

    namespace FormulaVersions
    {
        /// <summary>
        /// Target value of one formula parameter, tied to a formula version and a work section
        /// through the two id fields.
        /// </summary>
        public class FormulaVersion2FormulaParameterModel : ExtensibleObject
        {
            public Guid FormulaVersionId { get; set; }

            public Guid WorkSectionId { get; set; }

            /// <summary>
            /// 参数Id 
            /// </summary>
            public string ParameterId { get; set; } = null!;

            /// <summary>
            /// 参数名称
            /// </summary>
            public string ParameterName { get; set; }

            /// <summary>
            /// 目标值
            /// </summary>

            public string Value { get; set; }


            public int Sort { get; set; }

            /// <summary>
            /// 参数下发的方式（当下发给产线的时候？）
            /// </summary>
            public Enums.FormulaParameterDistributeType DistributeType { get; set; }
        }




        /// <summary>
        /// Process parameter of a formula version: a target value plus optional upper and lower
        /// limits, either of which may be left null.
        /// </summary>
        public class FormulaVersion2ProcessParameterModel : ExtensibleObject
        {
            public Guid FormulaVersionId { get; set; }

            public Guid WorkSectionId { get; set; }

            /// <summary>
            /// 参数Id 
            /// </summary>
            public string ParameterId { get; set; }

            /// <summary>
            /// 参数名称
            /// </summary>
            public string ParameterName { get; set; }

            /// <summary>
            /// 上限
            /// </summary>
            public double? Upper { get; set; }


            /// <summary>
            /// 下限
            /// </summary>
            public double? Lower { get; set; }

            /// <summary>
            /// 目标值
            /// </summary>

            public string Value { get; set; }


            public int Sort { get; set; }
        }


        /// <summary>
        /// One version of a formula; the two parameter lists have no initializer, so they are null
        /// on a new instance until they are filled.
        /// </summary>
        public class FormulaVersionModel : ExtensibleObject
        {
            public Guid Id { get; set; }
            public Guid FormulaId { get; set; }

            /// <summary>
            /// 版本名称
            /// </summary>
            public string Name { get; set; }

            public string? Remark { get; set; }

            public bool IsCurrentVersion { get; set; }

            public int Sort { get; set; }


            public List<FormulaVersion2ProcessParameterModel> FormulaVersion2ProcessParameters { get; set; }

            public List<FormulaVersion2FormulaParameterModel> FormulaVersion2FormulaParameters { get; set; }
        }

    }

    namespace Formulas
    {
        /// <summary>
        /// Request for applied formulas; WorkSectionIds has no initializer and is null unless the
        /// caller sets it.
        /// </summary>
        public class GeFormulaApplysRequest
        {
            public List<Guid> WorkSectionIds { get; set; }
        }

        /// <summary>
        /// Formula-level limits for one process parameter; ParameterId is declared non-nullable but
        /// starts as null because of the null! initializer.
        /// </summary>
        public class Formula2ProcessParameterModel
        {
            /// <summary>
            /// 工艺参数Id 
            /// </summary>
            public string ParameterId { get; set; } = null!;

            /// <summary>
            /// 工艺参数上限
            /// </summary>
            public double? Upper { get; set; }


            /// <summary>
            /// 工艺参数下限
            /// </summary>
            public double? Lower { get; set; }
        }

        /// <summary>
        /// Link between a formula and a product, with the product's name and model copied onto the
        /// link.
        /// </summary>
        public class Formula2ProductModel
        {
            public Guid Id { get; set; }
            public Guid FormulaId { get; set; }

            public Guid ProductId { get; set; }

            public string? ProductName { get; set; }

            public string? ProductModel { get; set; }

            /// <summary>
            /// MemberwiseClone yields an object of the same runtime type, so the as-cast does not
            /// produce null here; all fields are Guids or strings, so the copy holds no mutable
            /// state in common with the source.
            /// </summary>
            public Formula2ProductModel? Clone()
            {
                return this.MemberwiseClone() as Formula2ProductModel;
            }
        }


        /// <summary>
        /// Link between a formula and a work section, carrying the section's segment, code, name,
        /// type, sort order and optional SOP.
        /// </summary>
        public class Formula2WorkSectionModel
        {
            public Guid Id { get; set; }
            public Guid FormulaId { get; set; }

            public Guid WorkSectionId { get; set; }

            /// <summary>
            /// 工序所在的产线段
            /// </summary>
            public Guid? ProductionLineSegmentId { get; set; }

            public string? ProductionLineSegmentName { get; set; }

            /// <summary>
            /// 工序编号
            /// </summary>
            /// <returns></returns>
            public string? WorkSectionCode { get; set; }

            public string? WorkSectionName { get; set; }

            /// <summary>
            /// 工序类型
            /// </summary>
            public string? WorkSectionType { get; set; }

            public int Sort { get; set; }

            public Guid? SOPId { get; set; }

            public string? SOPName { get; set; }

            /// <summary>
            /// Same field-by-field copy as Formula2ProductModel.Clone; every field is a value type
            /// or a string.
            /// </summary>
            public Formula2WorkSectionModel? Clone()
            {
                return this.MemberwiseClone() as Formula2WorkSectionModel;
            }
        }

        /// <summary>
        /// A formula with its products and work sections; both link lists are initialised with
        /// default!, so they are null on a new instance despite their non-nullable type.
        /// </summary>
        public class FormulaModel:ExtensibleObject
        {
            /// <summary>
            /// 配方唯一标识
            /// </summary>
            [Design(nameof(Id), "配方唯一标识")]
            public Guid Id { get; set; }
            /// <summary>
            /// 配方名称
            /// </summary>
            [Design("名称", "配方名称")]
            public string Name { get; set; } = default!;
            /// <summary>
            /// 配方编号
            /// </summary>
            [Design("编号", "配方编号")]
            public string Code { get; set; } = default!;
            /// <summary>
            /// 配方备注
            /// </summary>
            [Design("备注", "配方备注")]
            public string? Remark { get; set; }
            
            
            public int Sort { get; set; }
            /// <summary>
            /// 状态
            /// </summary>
            [Design("状态", "配方应用状态")]
            public bool? IsApplied { get; set; }


            /// <summary>
            /// 关联的产品信息
            /// </summary>
            [Design("关联的产品信息", "关联的产品信息")]
            public List<Formula2ProductModel> Formula2Products { get; set; } = default!;

            /// <summary>
            /// 关联的工序信息
            /// </summary>
            [Design("关联的工序信息", "关联的工序信息")]
            public List<Formula2WorkSectionModel> Formula2WorkSections { get; set; } = default!;

            /// <summary>
            /// Only the two link lists are rebuilt with cloned items, so adding, removing or
            /// editing links on the copy leaves the source unchanged; every other member, including
            /// what ExtensibleObject holds, is copied as a reference.
            /// </summary>
            public FormulaModel Clone()
            {
                var model = this.MemberwiseClone() as FormulaModel;
                // The ?. keeps a null list null on the copy, and the ! relies on Clone never
                // returning null.
                model!.Formula2Products = Formula2Products?.Select(e => e.Clone()!).ToList();
                model.Formula2WorkSections = Formula2WorkSections?.Select(e => e.Clone()!).ToList();
                return model;
            }
        }


        /// <summary>
        /// Filter inputs for GetFormulasAsync; FormulaName and FormulaCode are non-nullable strings
        /// without an initializer, so they are null unless set.
        /// </summary>
        public class GetFormulasRequest
        {
            public List<Guid>? FormulaIds { get; set; }

            public List<Guid>? ProductIds { get; set; }

            /// <summary>
            /// 配方名称
            /// </summary>
            public string FormulaName { get; set; }

            /// <summary>
            /// 配方编号
            /// </summary>
            public string FormulaCode { get; set; }

            public Guid? WorkSectionId { get; set; }

            public Guid? SOPId { get; set; }
        }
    }

    namespace Enums
    {
        /// <summary>
        /// 参数下发的方式
        /// </summary>
        public enum FormulaParameterDistributeType
        {
        }
    }
}
