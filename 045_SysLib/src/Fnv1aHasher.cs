internal sealed class Fnv1aHasher
{
    // 从 FNV 官方规范获取的初始常量值
    /// <summary>
    /// 32位 FNV 初始值
    /// </summary>   
    public const uint OFFSET32 = 2166136261;

    /// <summary>
    /// 32位 FNV 初始值之后相乘的因子
    /// </summary>   
    public const uint PRIME32 = 16777619;

    /// <summary>
    /// 32位FNV-1a哈希函数
    /// </summary>
    /// <param name="text">要输出哈希值的文本</param>
    /// <returns>第一个参数中的文本的32位FNV-1a哈希值，文本为null时返回0</returns>
    internal static uint ComputeHash(string text)
    {
        // A null input yields 0, while an empty string yields OFFSET32.
        uint hash = 0;
        if (text != null)
        {
            hash = OFFSET32;
            // Each UTF-16 char is XORed in whole rather than as bytes. The multiply wraps modulo
            // 2^32.
            for (int i = 0; i < text.Length; ++i)
                hash = (text[i] ^ hash) * PRIME32;
        }
        return hash;
    }
}
