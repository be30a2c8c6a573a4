/*
 * Defines an integer-versioned marker attribute that can be placed at most once on an assembly,
 * with the value 20210604 predefined as a constant for callers to pass in.
 */
namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 共享代码标记
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = false, Inherited = true)]
    internal class SharedCodeAttribute : System.Attribute
    {
        /// <summary>
        /// 版本20210604
        /// </summary>
        public const int Version_20210604 = 20210604;

        /// <summary>
        /// 初始化共享代码标记
        /// </summary>
        public SharedCodeAttribute(int version)
        {
            this.Version = version;
        }

        /// <summary>
        /// 版本
        /// </summary>
        public int Version { get; private set; }
    }
}
