/*
 * Declares a repository that holds a settable ITWAction and processes a command chosen by action
 * type ID.
 */
using CALTADEX.Service.Common.Models;

namespace CALTADEX.Service.ConfigurationManager
{
    public interface ITWActionRepository
    {
        bool ProcessActionCommand(int serviceActionTypeID);
        ITWAction ActionCommand { get; set; }
    }
}
