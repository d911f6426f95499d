using System;
using SYC.Flow.Kernel;

namespace TALDAREN.Plugin.FormulaManagement.Abstractions.Models.FormulaApply
{
    /// <summary>
    /// One row per work section, joining its production line segment and name with the formula,
    /// version and product applied to it. WorkSectionId is a non-nullable Guid, so every row names
    /// a section. All formula and product fields are nullable, so a section with no formula version
    /// applied is represented by leaving them null rather than omitting the row.
    /// </summary>
    public class FormulaApplyModel
    {
        /// <summary>
        /// 工序Id
        /// </summary>
        [Design("工序Id", "工序Id")]
        public Guid WorkSectionId { get; set; }

        /// <summary>
        /// 段名称
        /// </summary>
        [Design("产线段", "产线段")]
        public string ProductionLineSegmentName { get; set; }
        /// <summary>
        /// 工序名称
        /// </summary>
        [Design("工序名", "工序名")]
        public string WorkSectionName { get; set; }

        /// <summary>
        /// 工序编号
        /// </summary>
        [Design("工序编号", "工序编号")]
        public string? WorkSectionCode { get; set; }

        /// <summary>
        /// 配方版本Id
        /// </summary>
        [Design("配方版本Id", "配方版本Id")]
        public Guid? FormulaVersionId { get; set; }

        /// <summary>
        /// 配方Id
        /// </summary>
        [Design("配方Id", "配方Id")]
        public Guid? FormulaId { get; set; }

        /// <summary>
        /// 配方编号
        /// </summary>
        [Design("配方编号", "配方编号")]
        public string? FormulaCode { get; set; }

        /// <summary>
        /// 配方名称
        /// </summary>
        [Design("配方名称", "配方名称")]
        public string? FormulaName { get; set; }

        /// <summary>
        /// 配方版本
        /// </summary>
        [Design("配方版本", "配方版本")]
        public string? FormulaVersionName { get; set; }


        /// <summary>
        /// 产品Id
        /// </summary>
        [Design("产品Id", "产品Id")]
        public Guid? ProductId { get; set; }

        /// <summary>
        /// 产品名称
        /// </summary>
        [Design("产品名称", "产品名称")]
        public string? ProductName { get; set; }

        /// <summary>
        /// 产品型号
        /// </summary>
        [Design("产品型号", "产品型号")]
        public string? ProductModel { get; set; }

        /// <summary>
        /// 产品简号
        /// </summary>
        [Design("产品简号", "产品简号")]
        public string? ProductShortNumber { get; set; }
    }
}
