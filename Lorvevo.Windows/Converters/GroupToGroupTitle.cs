/*
 * Builds a transfer group's display title from localized strings, returning an empty string for
 * null or for any value that is not a TransferGroup.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Windows.Converters
{
    class GroupToGroupTitle : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            string title = "";
            if (value != null)
            {
                var group = value as Models.Database.TransferGroup;
                if (group != null)
                {
                    // Checks run in order. An automatic group is titled by its folder name, and a
                    // generate-and-download tree transfer by the stored space_name setting, or an
                    // empty string when it is missing. Otherwise the task name is used if set, and
                    // failing that the generic manual transfers label.
                    if (group.Auto)
                        title = $"{DesktopStrings.transfer_folder_folder_prefix} {group.FolderName}";
                    else if (group.TransferType == (int)Models.Database.TransferType.TO_GENERATE_AND_DOWNLOAD_TREE)
                        title = $"{DesktopStrings.download_all_task_name} {App.AppSettings.GetValueOrDefault("space_name", "")}";
                    else if (!string.IsNullOrEmpty(group.TaskName))
                        title = group.TaskName;
                    else
                        title = DesktopStrings.manual_transfers;
                }
            }
            return title;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
