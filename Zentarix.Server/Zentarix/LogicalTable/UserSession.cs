using System.Collections.Generic;

namespace Zentarix.LogicalTable
{
    /// <summary>
    /// Класс представляет реализацию пользовательской сессии для хранения временной
    /// обастной памяти для данного клиента.
    /// Экземпляр данного класса хранится в базе на уровне сессии. В сессию, для которой это
    /// пространство имен и запрошено.
    /// </summary>
    class UserSession : Dictionary<string, object>
    {
        /// <summary>
        /// Per-client name/value store. Keys follow Dictionary rules, so a null key or a duplicate
        /// Add throws.
        /// </summary>
        public UserSession()
            : base()
        { }
    }
}
