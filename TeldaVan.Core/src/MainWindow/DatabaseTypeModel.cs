/*
 * Builds the entries offered when choosing a default database type: a fixed "Not in project"
 * entry, a gray "Undefined" entry, and one entry per risk level known to the module manager. Each
 * entry carries a color string, whether to show that color, and a display text. Equality, hashing
 * and both operators compare only DisplayText, so separately created instances with the same text
 * count as the same entry.
 */
using System;
using System.Collections.Generic;

namespace TeldaVan.Core.MainWindow
{
    /// <summary>
    /// Модель типов для окна выбора типа БД по умолчанию
    /// </summary>
    public class DatabaseTypeModel : Utility.ViewModelBase
    {
        /// <summary>
        /// Строка цвета в формате .NET (#FFFFFF)
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        /// Отображать ли квадратик с цветом перед названием
        /// </summary>
        public bool ColorVisible { get; set; }

        /// <summary>
        /// Отображаемое название
        /// </summary>
        public string DisplayText { get; set; }

        /// <summary>
        /// Copies the level's color and name and always shows the color square.
        /// </summary>
        public static DatabaseTypeModel FromRiskLevel(Core.DbShellApi.DatabaseRiskLevel level)
        {
            return new DatabaseTypeModel
            {
                Color = level.Color,
                ColorVisible = true,
                DisplayText = level.Name
            };
        }

        /// <summary>
        /// Each read returns a new instance; it still equals earlier ones because comparison uses
        /// DisplayText.
        /// </summary>
        public static DatabaseTypeModel NotInProject
        {
            get
            {
                return new DatabaseTypeModel
                {
                    ColorVisible = false,
                    DisplayText = "Not in project"
                };
            }
        }

        public static DatabaseTypeModel Undefined
        {
            get
            {
                return new DatabaseTypeModel
                {
                    // Боюсь, что дефолтный RiskLevel может запутать, поэтому тут специальный серенький цвет, но можно его заменить как угодно 
                    DisplayText = "Undefined",
                    Color = "#CCCCCC"
                };
            }
        }

        /// <summary>
        /// Built afresh on every read: "Not in project" comes first, then the risk levels in the
        /// order the module manager lists them. Undefined is not part of this list.
        /// </summary>
        public static List<DatabaseTypeModel> Values
        {
            get
            {
                var ret = new List<DatabaseTypeModel>();

                ret.Add(NotInProject);
                foreach (var x in Core.Project.ModuleManager.Instance.DatabaseRiskLevels)
                {
                    ret.Add(FromRiskLevel(x));
                }

                return ret;
            }
        }

        public override int GetHashCode()
        {
            return DisplayText.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var item = obj as DatabaseTypeModel;
            if (item != null)
            {
                return item.DisplayText == DisplayText;
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Null-propagating compare: two nulls are equal, and a null operand also equals an
        /// instance whose DisplayText is null.
        /// </summary>
        public static bool operator ==(DatabaseTypeModel a, DatabaseTypeModel b)
        {
            return a?.DisplayText == b?.DisplayText;
        }

        public static bool operator !=(DatabaseTypeModel a, DatabaseTypeModel b)
        {
            return a?.DisplayText != b?.DisplayText;
        }
    }
}
