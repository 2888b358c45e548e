namespace IconDockWpf
{
    /// <summary>
    /// Plain data holder; the existing field comments describe units, nothing here enforces them.
    /// </summary>
    public sealed class SeparatorRowInfo
    {
        public int RowIndex { get; set; }      // индекс строки (как grid.Children индексы или RowDefinitions индекс)
        public double YTop { get; set; }       // локальный Y верха строки (в пикселях относительно контента)
        public double Height { get; set; }     // локальная высота строки
        public string Text { get; set; }
    }

}
