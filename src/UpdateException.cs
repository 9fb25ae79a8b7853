using System;

namespace IxlaNix
{
    // ошибка обновления, её текст показывается как статус
    internal class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }
    }
}
