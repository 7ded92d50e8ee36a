using OfficeOpenXml;
using System;
using System.IO;

namespace br.ixvanor.produto.mensagens.consumidor.Common
{
  public class WorksheetHandler
  {
    /// <summary>
    /// The template file is opened read-write and must exist; the output file is created, or
    /// emptied when it exists, and EPPlus saves the filled template into it.
    /// </summary>
    public static void Write(string templatePath, string path, Action<ExcelWorksheets> action)
    {
      using (FileStream templateStream = new FileStream(templatePath, FileMode.Open, FileAccess.ReadWrite))
      {
        using (FileStream outputStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
          using (ExcelPackage excelPackage = new ExcelPackage(outputStream, templateStream))
          {
            ExcelWorksheets worksheets = excelPackage.Workbook.Worksheets;
            action?.Invoke(worksheets);
            excelPackage.Save();
          }
        }
      }
    }

    /// <summary>
    /// Calls the action once per row from firstRow to the last used row; an empty sheet has a null
    /// Dimension and throws.
    /// </summary>
    public static void Read(string path, int worksheetIndex, Action<int, ExcelWorksheet> action, int firstRow)
    {
      using (FileStream fileStream = new FileStream(path, FileMode.Open))
      {
        using (ExcelPackage excelPackage = new ExcelPackage(fileStream))
        {
          // The worksheet index base follows the EPPlus Worksheets indexer.
          ExcelWorksheet worksheet = excelPackage.Workbook.Worksheets[worksheetIndex];
          int lastRow = worksheet.Dimension.End.Row;
          for (int i = firstRow; i <= lastRow; i++)
          {
            action?.Invoke(i, worksheet);
          }
        }
      }
    }
  }
}
