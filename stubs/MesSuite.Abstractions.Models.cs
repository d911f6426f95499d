// 替身（stand-in）：代替 MesSuite.Abstractions.Models.ExtraProperty，此处的包源无法获取该包；仅作为选项中扩展属性列表的元素类型。
namespace MesSuite.Abstractions.Models
{
    public class ExtraProperty
    {
    }
}
