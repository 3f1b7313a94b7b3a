namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Carries the server item to be unpacked.
    /// </summary>
    public class UnpackServerConnection
    {
        public ProjectItems.ServerProjectItem Item;
        public UnpackServerConnection(ProjectItems.ServerProjectItem item)
        {
            Item = item;
        }
    }

    /// <summary>
    /// Сообщение "закрыть окно генерации sql из данных"
    /// </summary>
    public class CloseGenerateSqFromData
    {
        /// <summary>
        /// Настройки окна
        /// </summary>
        public DialogModels.GenerateSqlFromDataDialogModel Model;
    }

    /// <summary>
    /// Сообщение "закрыть окно поиска объекта на сервере"
    /// </summary>
    public class CloseSearchInServer
    {
    }

    /// <summary>
    /// Сообщение "закрыть окно поиска объекта в БД"
    /// </summary>
    public class CloseSearchInDatabase
    {
        /// <summary>
        /// Настройки окна поиска
        /// </summary>
        public DialogModels.SearchInDbDialogModel Model;
    }

    /// <summary>
    /// Сообщения об изменении состояния соединения
    /// </summary>
    public class DatabaseAnalysisStateChanged
    {
        /// <summary>
        /// Соединение
        /// </summary>
        public Project.DatabaseConnection Connection;
    }
}
