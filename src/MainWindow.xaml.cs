/*
 * Drives a WPF window with two PDF jobs: merging a user-built list of files into one, and
 * rewriting signature appearances so that codes of one letter and eight digits in their visible
 * text become <NIF_EDITAT>. The merge path puts paths from open dialogs into the shared list field
 * and keeps each item's Index equal to its position. It then hands the list to PdfMergeFiles, or
 * to a plain copy when there is only one file. The signature path reads a source and destination
 * from text boxes, and ManipulatePdf uses iText to rewrite each signature widget's normal
 * appearance. Unless signatures are kept, it then flattens the form.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

using Microsoft.Win32;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Layout;
using iText.Layout.Element;
using iText.Kernel.Utils;
using iText.Forms;
using iText.Forms.Fields;
using System.Text.RegularExpressions;
using iText.Signatures;
using iText.Kernel.Pdf.Annot;
using System.Reflection;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;


namespace UtilitatPdf
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //Llistat de Pdfs a fusionar
        ObservableCollection<PdfInfo> list = new ObservableCollection<PdfInfo>();



        public MainWindow()
        {
            InitializeComponent();
        }

        //Selecciona un arxiu a obrir
        private void SelectOpenFile_Button_Click(object sender, RoutedEventArgs e)
        {
            // The same handler serves several buttons, and the button's Name picks which field
            // receives the chosen path.
            string sname = ((Button) sender).Name;

            string dialog = SelectOpenPDFile();

            if (sname == "AfegirPdf")
            {
                // A cancelled dialog gives an empty string and a dialog failure gives null, and
                // both add nothing to the list.
                if (!string.IsNullOrEmpty(dialog))
                {
                    list.Add(new PdfInfo(dialog));
                    // Renumbers after the add, so for example the third file added gets Index "2".
                    SetOrder(list);
                }
            }
            else if (sname == "SelectFile5")
            {
                    // The result is assigned without checking, so cancelling the dialog clears
                    // InSignFile.
                    InSignFile.Text = dialog;
            }
        }

        //Selecciona un arxiu a guardar
        private void SelectSaveFile_Button_Click(object sender, RoutedEventArgs e)
        {
            string sname = ((Button)sender).Name;

            // SaveFileDialog returns an empty string on cancel, so cancelling clears the target
            // text box.
            string dialog = SaveFileDialog();

            if (sname == "SelectFile6")
            {
                OutSignFile.Text = dialog;
            }
            else if (sname == "SelectFile7")
            {
                MergeFileOut.Text = dialog;
            }
        }

        //Configura el llistat de pdf a mostrar
        public void SetOrder(ObservableCollection<PdfInfo> data)
        {
            // Writes each item's position as its Index string, so after a removal the items behind
            // it shift down by one: removing "1" from 0, 1, 2 leaves 0, 1.
            for (int i = 0; i < data.Count; i++)
            {
                PdfInfo pdfInfo = data[i];
                pdfInfo.Index = i.ToString();
            }
        }

        // Elimina una fila del llistat
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            // The Tag is parsed as the row's position in list and passed straight to RemoveAt, so
            // it points at the right row only while SetOrder has kept Index equal to position.
            int index = int.Parse(btn.Tag.ToString());
            list.RemoveAt(index);
            SetOrder(list);
            // PdfInfo raises no change notifications, so the view is detached and reattached to
            // make it show the renumbered Index values.
            MyListView.ItemsSource = null;
            MyListView.ItemsSource = list;
        }

        // Load window
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MyListView.ItemsSource = list;
        }

        // Fusiona els fitxers pdf seleccionats a un de sol
        private void MergeFile_Button_Click (object sender, RoutedEventArgs e)
        {
            if (list.Count == 0)
            {
                MessageBox.Show("Per a poder fusionar, has de seleccionar un fitxer com a mínim", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var filename = MergeFileOut.Text;
            
            if (string.IsNullOrEmpty(filename))
            {
                MessageBox.Show("El Fitxer de destí no pot estar buit.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // The check ignores case: "a.PDF" stays as it is.
            if (!Path.GetExtension(filename).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                filename += ".pdf";
            }

            FileInfo myFile = new FileInfo(filename);
            
            if (myFile.Exists)
            {
                // An existing file at the target is removed first, because both branches below end
                // in a File.Copy without overwrite, which would otherwise throw.
                File.Delete(filename);
            }

            try
            {
                if (list.Count == 1)
                {
                    // A single file needs no merging and is copied byte for byte.
                    File.Copy(list[0].FileName, filename);
                }
                else
                {
                    // Each AddFile folds the next file into a temporary result, and Copy then
                    // writes that result to filename.
                    PdfMergeFiles merge = new PdfMergeFiles(filename, true);
                    foreach (var obj in list)
                    {
                        merge.AddFile(obj.FileName);
                    }
                    merge.Copy();
                }
            }
            catch (IOException ex)
            {
                // On failure the method returns before clearing, so the list and target path stay
                // for another attempt.
                MessageBox.Show("S'ha produit un error quan s'intentava escriure el fitxer:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("S'ha produit un error desconegut:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only reached on success, so the form is reset for a new merge.
            MergeFileOut.Text = string.Empty;
            list.Clear();

            MessageBox.Show("S'han fusionat correctament el fitxers.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void RemoveSign_Button_Click(object sender, RoutedEventArgs e)
        {
            string destFile = string.Empty;

            // With CheckSameFolder ticked, the output sits beside the source with a suffix:
            // C:\docs\a.pdf becomes C:\docs\a-sense-signatura.pdf.
            if (CheckSameFolder.IsChecked == true)
            {
                string src_folder, src_extension, src_filename;
                src_folder = Path.GetDirectoryName(InSignFile.Text);
                src_filename = Path.GetFileNameWithoutExtension(InSignFile.Text);
                src_extension = Path.GetExtension(InSignFile.Text);
                destFile = src_folder + @"\" + src_filename + @"-sense-signatura" + src_extension;
            }

            // Check valors
            if (string.IsNullOrEmpty(InSignFile.Text))
            {
                MessageBox.Show("Has de seleccioner un arxiu d'origen.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Without that box an output path is required, and a missing .pdf extension is
            // appended to the text box itself, so the final name is visible.
            if (string.IsNullOrEmpty(OutSignFile.Text) && CheckSameFolder.IsChecked == false)
            {
                MessageBox.Show("Has de seleccioner un arxiu de destí.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            else
            {
                if (CheckSameFolder.IsChecked == false)
                {
                    if(!Path.GetExtension(OutSignFile.Text).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        OutSignFile.Text += ".pdf";
                    }

                    destFile = OutSignFile.Text;
                }
            }


            if (File.Exists(InSignFile.Text))
            {
                // The checkbox decides whether signatures stay as fields or are flattened into
                // page content, and the text boxes are cleared only when ManipulatePdf reports
                // success.
                if (ManipulatePdf(InSignFile.Text, destFile, CheckKeepSignature.IsChecked == true))
                {
                    InSignFile.Text = string.Empty;
                    OutSignFile.Text = string.Empty;
                    MessageBox.Show("S'ha ocultat el Cif/Nif de les signatures del document.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("L'arxiu: " + InSignFile.Text + " No Existiex.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Save File dialog
        private string SaveFileDialog()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            dialog.Filter = "pdf files (*.pdf)|*.pdf";
            dialog.FilterIndex = 2;

            if (dialog.ShowDialog() == true)
            {
                return dialog.FileName;
            }

            return string.Empty;
        }

        // Open file dialog
        private string SelectOpenPDFile()
        {
            // Returns the chosen path, an empty string when the dialog is cancelled, or null after
            // an exception, so callers must allow for both.
            string fileName = string.Empty;

            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                openFileDialog.Filter = "pdf files (*.pdf)|*.pdf";
                openFileDialog.FilterIndex = 2;
                openFileDialog.RestoreDirectory = true;

                if (openFileDialog.ShowDialog() == true)
                {
                    fileName = openFileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: No es pot llegir el fitxer del disc.\n Original error: " + ex.Message);
                return null;
            }

            return fileName;
        }

        // Function to replace nif/cif on a pdf signature
        private bool ManipulatePdf(String resource, String result, bool KeepSignatures = false)
        {
            // patternNif matches a letter then eight digits, as in "X12345678" or "X-12345678";
            // patternCif matches eight digits then a letter, as in "12345678Z".
            string patternNif = @"([a-zA-Z]-?[0-9]{8})";
            string patternCif = @"([0-9]{8}-?[a-zA-Z])";
            string ReplaceText = "<NIF_EDITAT>";
            string newText = string.Empty;
            string oldText = string.Empty;
            bool processOK = false;

            try
            {
                // Reader and writer share one PdfDocument, so the output is the source rewritten,
                // and disposing the three at the end of this block writes result.
                using (PdfReader reader = new PdfReader(resource))
                using (PdfWriter writer = new PdfWriter(result))
                using (PdfDocument outputDoc = new PdfDocument(reader, writer))
                {
                    SignatureUtil signatureUtil = new SignatureUtil(outputDoc);
                    // Passing false means no form is created when the document has none.
                    PdfAcroForm form = PdfAcroForm.GetAcroForm(outputDoc, false);
                    foreach (String name in signatureUtil.GetSignatureNames())
                    {
                        PdfPKCS7 pkcs7 = signatureUtil.ReadSignatureData(name);

                        X509Certificate certificate = pkcs7.GetSigningCertificate();

                        CertificateInfo datos = CertificateInfo.GetSubjectFields(certificate);

                        String nif = datos.GetField("CN");
                        PdfFormField signatureFormField = form.GetField(name);
                        // Marks the field as modified in iText so its changed widgets are written
                        // out.
                        signatureFormField.SetModified();
                        foreach (PdfWidgetAnnotation widget in signatureFormField.GetWidgets())
                        {
                            // The visible text comes from the widget's current normal appearance,
                            // and is empty when that appearance is not a stream.
                            oldText = extractText(widget);

                            Regex regexNIF = new Regex(patternNif);
                            Regex regexCIF = new Regex(patternCif);
                            MatchCollection valoresNif = regexNIF.Matches(oldText);
                            MatchCollection valoresCif = regexCIF.Matches(oldText);

                            // Only widgets whose text contains a match get a new appearance, and
                            // the rest keep theirs untouched.
                            if (valoresNif.Count > 0 || valoresCif.Count > 0)
                            {
                                newText = Regex.Replace(oldText, patternNif, ReplaceText);
                                // The two passes run in order, so "Signat per 12345678Z" becomes
                                // "Signat per <NIF_EDITAT>", while "X12345678Z" is caught by the
                                // first pass and becomes "<NIF_EDITAT>Z".
                                newText = Regex.Replace(newText, patternCif, ReplaceText);
                                PdfArray rectangle = widget.GetRectangle();
                                widget.SetRectangle(rectangle);

                                // The new appearance is a form XObject with the widget's own
                                // rectangle, so it covers the same area as the old one.
                                PdfFormXObject xObject = new PdfFormXObject(rectangle.ToRectangle());

                                iText.Layout.Canvas canvas = new iText.Layout.Canvas(xObject, outputDoc);
                                canvas.Add(CreateNewCell(newText));
                                // Only the normal appearance is replaced, which changes what is
                                // shown and not the signature data read above.
                                widget.SetNormalAppearance(xObject.GetPdfObject());
                            }

                            if (!KeepSignatures)
                            {
                                // Marks this field for flattening, which is carried out by
                                // FlattenFields after the loop.
                                form.PartialFormFlattening(name);
                            }
                        }
                    }

                    if (!KeepSignatures)
                    {
                        // Turns the fields marked above into static page content, and the null
                        // check covers documents without a form.
                        form?.FlattenFields();
                    }

                    processOK = true;
                }
            }
            catch (IOException ex)
            {
                MessageBox.Show("S'ha produit un error:\n" + ex.Message, "Eror", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // True only when the using block completed and the file was written, and false after
            // an IOException.
            return processOK;
        }

        // Serveix per formatar el text extret de sota l'original i substituit NIF/CIF per <NIF_EDITAT>
        private static Cell CreateNewCell(string texto)
        {
            Cell cell = new Cell();
            // Removes "\r" and turns "\n" into a space, so the extracted lines join as words.
            texto = texto.Replace("\n", " ").Replace("\r", "");
            Paragraph p = new Paragraph(texto).SetFontSize(7);
            cell.Add(p);
            return cell;
        }
        // Funció simple que retorna el text del widget de signatura
        private String extractText(PdfWidgetAnnotation pdfWidgetAnnotation)
        {
            PdfDictionary normalAppearance = pdfWidgetAnnotation.GetNormalAppearanceObject();
            if (normalAppearance is PdfStream)
            {
                // The stream's own resources supply the fonts needed to decode its text, and empty
                // resources stand in when it has none.
                PdfDictionary resourceDic = normalAppearance.GetAsDictionary(PdfName.Resources);
                PdfResources resources = resourceDic != null ? new PdfResources(resourceDic)
                    : new PdfResources();
                ITextExtractionStrategy strategy = new SimpleTextExtractionStrategy();
                PdfCanvasProcessor processor = new PdfCanvasProcessor(strategy);
                processor.ProcessContent(((PdfStream)normalAppearance).GetBytes(), resources);
                return strategy.GetResultantText();
            }
            return string.Empty;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // With the output name derived from the source, the output path controls are disabled,
            // and CheckBox_UnChecked enables them again.
            OutSignFile.IsEnabled = false;
            SelectFile6.IsEnabled = false;
        }

        private void CheckBox_UnChecked(object sender, RoutedEventArgs e)
        {
            OutSignFile.IsEnabled = true;
            SelectFile6.IsEnabled = true;
        }
    }
}
