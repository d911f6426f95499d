// 替身（stand-in）：代替 ABP 的 Volo.Abp.ObjectExtending.ExtensibleObject，此处的包源无法获取该包；仅作为模型的基类。
namespace Volo.Abp.ObjectExtending
{
    /// <summary>
    /// Empty in this stub, unlike ABP, whose ExtensibleObject carries an ExtraProperties
    /// dictionary.
    /// </summary>
    public class ExtensibleObject
    {
    }
}
