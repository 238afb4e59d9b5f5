/*
 * Exports one of two on-screen logo previews as a PNG file on the user's desktop. Each button
 * handler passes its element and a localized file name to ExportLogo. ExportLogo redraws the
 * element at five times its laid-out size, encodes and writes the image, and reports the pixel
 * size or the error in a message box.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Posmin;

public partial class LogoPreviewWindow : Window
{
    public LogoPreviewWindow()
    {
        InitializeComponent();
    }

    private void btnExportLabel_Click(object sender, RoutedEventArgs e)
    {
        ExportLogo(labelLogoBorder, Lang.Str("Logotipo_Etiqueta.png"));
    }

    private void btnExportReceipt_Click(object sender, RoutedEventArgs e)
    {
        ExportLogo(receiptLogoBorder, Lang.Str("Logotipo_Recibo.png"));
    }

    private void ExportLogo(FrameworkElement elementToExport, string fileName)
    {
        try
        {
            double scale = 5.0; // Alta resolución para que en la impresora 203 DPI o 300 DPI luzca perfecto
            double width = elementToExport.ActualWidth;
            double height = elementToExport.ActualHeight;

            // The element's actual size stays zero until layout has run, so exporting before the
            // window finishes loading would produce an empty bitmap.
            if (width == 0 || height == 0)
            {
                MessageBox.Show(Lang.Str("Error_El_elemento_no_tiene_medidas_v_lidas_para_exportar_Por_avor_espera_a_que_la_ventana_termine_de_cargar_"));
                return;
            }

            var drawingVisual = new DrawingVisual();
            using (var dc = drawingVisual.RenderOpen())
            {
                // Scaling the drawing by 5 makes a rectangle drawn in layout units fill the
                // enlarged bitmap.
                dc.PushTransform(new ScaleTransform(scale, scale));
                // Brush basado en el mismo visual para dibujar el mismo recorte que el preview
                dc.DrawRectangle(new VisualBrush(elementToExport) { Stretch = Stretch.None }, null, new Rect(0, 0, width, height));
            }

            // El BitmapSource final tendrá el mismo tamaño proporcional al preview.
            int outWidth = (int)(width * scale);
            // The cast truncates, so a 180.6 x 60 element becomes 903 x 300 pixels.
            int outHeight = (int)(height * scale);

            // At 96 DPI one layout unit equals one pixel, so the bitmap is exactly outWidth by
            // outHeight.
            var renderBitmap = new RenderTargetBitmap(outWidth, outHeight, 96, 96, PixelFormats.Pbgra32);
            renderBitmap.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            // Ruta de guardado en el Escritorio
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), fileName);
            // File.Create replaces any existing file with the same name.
            using (FileStream file = File.Create(filePath))
            {
                encoder.Save(file);
            }

            MessageBox.Show(Lang.Str("was_saved_on_your_desktop_recortado_ha_sido_guardado_en_tu_escritorio_") + fileName + Lang.Str("_con_resoluci_n_") + outWidth + "x" + outHeight + Lang.Str("_p_xeles__Puedes_descargarlo_y_cargarlo_en_los_ajustes_de_tu_software_de_impresi_n_"), Lang.Str("Logotipo_exportado"));
        }
        catch (System.Exception ex)
        {
            // Any failure in rendering, encoding or writing the file ends here, and only the
            // exception message is shown.
            MessageBox.Show(Lang.Str("Error_al_exportar_el_logotipo__") + ex.Message);
        }
    }
}
