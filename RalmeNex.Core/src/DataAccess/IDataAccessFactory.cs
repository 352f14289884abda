/*
 * Hands out an IDataAccessLayer for item type T, selected by a SystemModeConfigurationElement
 * mode.
 */
using System.ComponentModel.Design;
using System.Data.Common;
using RalmeNex.Configuration;
using RalmeNex.DataAccess;

namespace RalmeNex.DataAccess
{
    public interface IDataAccessFactory
    {
        IDataAccessLayer<T> GetDataAccess<T>(SystemModeConfigurationElement mode) where T : IJSDClass, IJSDState, new();
    }
}
