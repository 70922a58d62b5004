/*
 * Reads and writes values in one fixed subkey under HKEY_CURRENT_USER\SOFTWARE, which the
 * constructor opens (creating it if absent) and Dispose closes. When opening fails, the key stays
 * null and both accessors do nothing: the setter returns false and the getter returns null.
 */
using System;


using Microsoft.Win32;

namespace V3_Klassensammlung.EinstellungenHelper
{
    public class RegistryHelper : IDisposable
    {
        public enum enumEinstellungswerteDerRegistry
        {
            StandardConnectionstring
        }

        RegistryKey _RegistryKey;

        public RegistryHelper()
        {
            try
            {
                // CreateSubKey opens the key writable and creates any missing levels, so SetValue
                // works even on a first run.
                _RegistryKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Nordlicht_Systeme_AG\V3\1");
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Hinzufügen der Einstellung "Standardconnectionstring" an den Schlüssel "v3" dieser wird angelegt wenn er nicht besteht
        /// </summary>
        /// <param name="einstellungsname"></param>
        /// <returns></returns>
        public bool SetRegistryInhaltHinzu(enumEinstellungswerteDerRegistry einstellungsname, object inhalt, RegistryValueKind registryValueKind)
        {
            bool erfolg = false;

            if(_RegistryKey != null)
            {
                // The value name is the enum member's name; exceptions from SetValue, such as
                // inhalt not matching registryValueKind, are not caught here.
                _RegistryKey.SetValue(einstellungsname.ToString(), inhalt, registryValueKind);
                erfolg = true;
            }
            



            return erfolg;
        }

        /// <summary>
        /// Aus dem Schlüssel V3 den Einstellungswert Standardconnectionstring holen.
        /// </summary>
        /// <param name="einstellungsname"></param>
        /// <returns></returns>
        public object GetRegistryInhaltHinzu(string einstellungsname)
        {
            object inhalt = null;
            if (_RegistryKey != null)
            {
                // GetValue returns null when no value of that name exists.
                inhalt = _RegistryKey.GetValue(einstellungsname);
            }
            return inhalt;
        }

        public void Dispose()
        {
            if (_RegistryKey != null)
            {
                _RegistryKey.Close();
            }
        }
    }
}
