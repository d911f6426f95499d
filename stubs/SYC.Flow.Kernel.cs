// 替身（stand-in）：代替 SYC.Flow.Kernel 中的 DesignAttribute，此处的包源无法获取该包；只保留模型所用的构造函数。
using System;

namespace SYC.Flow.Kernel
{
    [AttributeUsage(AttributeTargets.All)]
    public class DesignAttribute : Attribute
    {
        public DesignAttribute(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }

        public string Description { get; }
    }
}
