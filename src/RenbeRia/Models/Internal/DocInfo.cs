using System;
using System.Collections.Generic;

namespace RenbeRia.Models.Internal
{
    /// <summary>
    /// Сведения об открытом документе для службы автосохранения
    /// </summary>
    internal class DocInfo
    {
        /// <summary>
        /// Name and path are stored as given. JobTime is the creation moment, all flags start
        /// false, and the link list starts empty.
        /// </summary>
        public DocInfo(string name, string pathName)
        {
            Name = name;
            PathName = pathName;
        }

        /// <summary>
        /// Имя документа
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Путь к файлу документа
        /// </summary>
        public string PathName { get; set; }

        /// <summary>
        /// Время, когда документ нужно сохранить
        /// </summary>
        public DateTime JobTime { get; set; } = DateTime.Now;

        /// <summary>
        /// Документ изменен после сохранения
        /// </summary>
        public bool Modified { get; set; }

        /// <summary>
        /// Документ нужно сохранить при ближайшей возможности
        /// </summary>
        public bool NeedSave { get; set; }

        /// <summary>
        /// Документ создан и еще не сохранен в файл
        /// </summary>
        public bool Created { get; set; }

        /// <summary>
        /// Нужно напомнить о сохранении нового документа
        /// </summary>
        public bool Prompt { get; set; }

        /// <summary>
        /// Документ хранится в облаке
        /// </summary>
        public bool IsCloudDocument { get; set; }

        /// <summary>
        /// Последнее сохранение выполнено службой
        /// </summary>
        public bool IsSavedByService { get; set; }

        /// <summary>
        /// Сообщение о приостановке автосохранения уже показано
        /// </summary>
        public bool AutosavePausedPromptShown { get; set; }

        /// <summary>
        /// Пути к файлам связей документа
        /// </summary>
        public List<string> LinkFilePathNames { get; } = new List<string>();
    }
}
