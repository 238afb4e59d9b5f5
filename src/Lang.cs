/*
 * Looks up fixed Spanish messages for the logo export window by key. Str returns the mapped text,
 * or the key itself when the table lacks it, so a missing entry shows its key instead of failing.
 */
using System.Collections.Generic;

namespace Posmin
{
    /// <summary>
    /// Textos de la ventana de logotipos (LogoPreviewWindow). Una clave desconocida se devuelve tal cual.
    /// </summary>
    public static class Lang
    {
        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            ["Logotipo_Etiqueta.png"] = "Logotipo_Etiqueta.png",
            ["Logotipo_Recibo.png"] = "Logotipo_Recibo.png",
            ["Error_El_elemento_no_tiene_medidas_v_lidas_para_exportar_Por_avor_espera_a_que_la_ventana_termine_de_cargar_"] = "Error: el elemento no tiene medidas válidas para exportar. Por favor, espera a que la ventana termine de cargar.",
            ["was_saved_on_your_desktop_recortado_ha_sido_guardado_en_tu_escritorio_"] = "El logotipo recortado ha sido guardado en tu escritorio: ",
            ["_con_resoluci_n_"] = " con resolución ",
            ["_p_xeles__Puedes_descargarlo_y_cargarlo_en_los_ajustes_de_tu_software_de_impresi_n_"] = " píxeles. Puedes descargarlo y cargarlo en los ajustes de tu software de impresión.",
            ["Logotipo_exportado"] = "Logotipo exportado",
            ["Error_al_exportar_el_logotipo__"] = "Error al exportar el logotipo: ",
        };

        /// <summary>
        /// For example, Logotipo_exportado returns the same words with a space, and the two
        /// file-name keys map to themselves.
        /// </summary>
        public static string Str(string key) => Table.TryGetValue(key, out var text) ? text : key;
    }
}
