/*
 * Settings adding a participant number, used to derive missing URLs.
 */
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.Afas.RUS2015
{
    public class Afas2017SimpleSettings : AfasDatasourceSettingsBase
    {
        public string ParticipantNumber { get; set; }
    }
}
