/*
 * Saves a settings object as indented XML in settings.xml, which is resolved against the current
 * working directory, and reads it back with XmlSerializer. Loading returns the default of T when
 * the file is absent, which is null for a class such as Settings, so callers must handle that
 * result.
 */
using System.Xml;
using System.Xml.Serialization;

namespace DueReservationReminder.Helpers
{
    public static class SettingsHelper
    {
        #region Public Methods

        public static void SaveSettings<T>(T setting)
        {
            // The serializer is built from the runtime type rather than T, so a derived object
            // also writes its own extra properties.
            var serializer = new XmlSerializer(setting.GetType());
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineHandling = NewLineHandling.None;
            settings.NewLineOnAttributes = false;
            using (var writer = XmlWriter.Create("settings.xml", settings))
            {
                serializer.Serialize(writer, setting);
                writer.Flush();
                writer.Close();
            }
        }

        public static T LoadSettings<T>()
        {
            if (!System.IO.File.Exists("settings.xml"))
                return default(T);
            var serializer = new XmlSerializer(typeof(T));
            
            using (var reader = XmlReader.Create("settings.xml"))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        #endregion Public Methods
    }
}
