namespace SpecialAttackPlugin
{
    /// <summary>
    /// 프리팹 이름 정규화. Unity가 인스턴스 이름 끝에 붙이는 "(Clone)" 꼬리표만 제거해 프리팹 이름과 비교할 수 있게 한다.
    /// </summary>
    internal static class SummonBurstNaming
    {
        private const string CloneSuffix = "(Clone)";

        internal static string StripClone(string name)
        {
            // Null, empty and suffix-free names pass through unchanged; only one trailing suffix
            // is removed, compared ordinally.
            if (string.IsNullOrEmpty(name) || !name.EndsWith(CloneSuffix, System.StringComparison.Ordinal)) return name;
            return name.Substring(0, name.Length - CloneSuffix.Length);
        }
    }
}
