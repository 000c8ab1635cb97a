/*
 * Window that reads contract rows from the first sheet of an .xlsx workbook and posts each row as
 * JSON to a fixed upsert endpoint, using the bearer token kept in VariablesGlobales.Token after
 * login. The file is chosen through a dialog into a read-only path box. The start button reads the
 * workbook, posts the rows one at a time and then writes one line per contract into the read-only
 * rich text box. A third button swaps this window for CargarDatos.
 */
using Microsoft.Win32;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using VigiaencriptaInstanciaWfpEndpoins.Models;
using VigiaencriptaInstanciaWfpEndpoins.Util;

namespace VigiaencriptaInstanciaWfpEndpoins.Vistas
{
    public partial class Main : Window
    {

        public Main()
        {
            InitializeComponent();
            // Both boxes are read-only, so the path can only come from the file dialog and the log
            // only from the code.
            txtruta.IsReadOnly = true;
            richtbox.IsReadOnly = true;
        }

        public List<ContratoInstaciaAdmin> ReadExcelFile(string path)
        {
            List<ContratoInstaciaAdmin> instances = new List<ContratoInstaciaAdmin>();

            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                IWorkbook workbook = new XSSFWorkbook(fs);
                ISheet sheet = workbook.GetSheetAt(0); // Assuming data is in the first sheet

                // LastRowNum is the zero-based index of the last row, so <= includes it: a header
                // plus three rows gives LastRowNum 3 and reads rows 1 to 3.
                for (int row = 1; row <= sheet.LastRowNum; row++) // Assuming first row contains headers
                {
                    // Rows never written are null and skipped, but a row with only blank cells
                    // still yields an instance of empty strings.
                    if (sheet.GetRow(row) != null)
                    {
                        // Column A becomes Contrato, B becomes DataSource and C becomes
                        // Descripcion; catalog, user and password are the same fixed values on
                        // every row.
                        var instance = new ContratoInstaciaAdmin
                        {
                            Contrato = GetCellValue(sheet.GetRow(row).GetCell(0)),
                            DataSource = GetCellValue(sheet.GetRow(row).GetCell(1)),
                            InitialCatalog = "PELDAREX",
                            Password = "YOUR_DB_PASSWORD",
                            User = "sa",
                            Descripcion = GetCellValue(sheet.GetRow(row).GetCell(2)),
                        };

                        instances.Add(instance);
                    }
                }
            }

            return instances;
        }

        private string GetCellValue(ICell cell)
        {
            if (cell == null)
            {
                return string.Empty;
            }

            // Formula cells return the formula text rather than its result, for example
            // SUM(A1:A2). Numbers use double.ToString in the current culture, so 12.5 may read
            // 12,5, and dates arrive as their numeric serial value.
            switch (cell.CellType)
            {
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Numeric:
                    return cell.NumericCellValue.ToString();
                case CellType.Boolean:
                    return cell.BooleanCellValue.ToString();
                case CellType.Formula:
                    return cell.CellFormula;
                default:
                    return string.Empty;
            }
        }

        private async void Button_Iniciar_Click(object sender, RoutedEventArgs e)
        {

            if(txtruta.Text == "")
            {
                MessageBox.Show("Debe seleccionar un archivo", "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string url = "https://api.vendor.example/peldarex/autoservicio/instancia/upsert1";
            this.Cursor = Cursors.Wait;
            string path = txtruta.Text;
            HttpClient client = new HttpClient();
            List<ContratoInstaciaAdmin> datosExcel;
            try
            {
                datosExcel = ReadExcelFile(path);
            }
            catch (Exception ex)
            {
                // A locked file or one that is not a workbook is reported, and nothing is posted.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Cursor = Cursors.Arrow;
                return;
            }

            List<string> exitosos = new List<string>();
            List<string> errores = new List<string>();

            client.BaseAddress = new Uri(url);

            // Each post is awaited before the next row starts, so rows go out one at a time in
            // file order and the window stays responsive between them.
            foreach (var contrato in datosExcel)
            {
                // All six properties are serialized, including the fixed catalog, user and
                // password.
                string contratoJson = JsonConvert.SerializeObject(contrato);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", VariablesGlobales.Token);
                HttpContent httpContent = new StringContent(contratoJson, Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                try
                {
                    response = await client.PostAsync(url, httpContent);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    // A row that cannot be sent, for a network failure or a timeout, is listed as failed.
                    errores.Add(contrato.Contrato);
                    continue;
                }
                // Any non-2xx status counts as a failure; the response body is not read.
                if (response.IsSuccessStatusCode)
                {
                    exitosos.Add(contrato.Contrato);
                }
                else
                {
                    errores.Add(contrato.Contrato);
                }
            }
          
            // Successes are listed before failures whatever their order in the file, and new
            // paragraphs are appended after the output of earlier runs.
            foreach(var exitoso in exitosos)
            {
                richtbox.Document.Blocks.Add(new Paragraph(new Run($"Contrato {exitoso} procesado exitosamente.")));
            }
            foreach (var error in errores)
            {
                richtbox.Document.Blocks.Add(new Paragraph(new Run($"Error al procesar contrato {error}.")));
            }
            this.Cursor = Cursors.Arrow;
           
        }

        private void Button_Seleccione_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // All files can be picked, but ReadExcelFile only opens .xlsx-format workbooks.
            openFileDialog.Filter = "Excel Files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
            if (openFileDialog.ShowDialog() == true)
            {
                txtruta.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Opens CargarDatos with a new StringConnectionGenerator and hides this window rather than
        /// closing it.
        /// </summary>
        private void Button_Cargar_Datos_Click(object sender, RoutedEventArgs e)
        {
            StringConnectionGenerator stringConnectionGenerator = new StringConnectionGenerator();
            CargarDatos cargarDatos = new CargarDatos(stringConnectionGenerator);
            cargarDatos.Show();
            this.Hide();
        }
    }
}
