namespace TheoryDesktop.Views
{
    public enum PracticeMode
    {
        Sequence,   // 顺序练习
        Chapter,    // 章节练习（selectedChapters ≠ -99）
        Wrong,      // 错题强化（not_memory）
        Secret,     // 重点标记（memory）
        Favorite    // 我的收藏（本地 collection）
    }
}
