/*
 * Reads the parameters from the given mqpar file and opens the run for the file at fileIndex. It
 * then steps an index from iStart through the run's MS2 scan count and disposes the run at the
 * end.
 */
using ObdaLio.Basic;
using ObdaLio.Data;
using MsLib.Raw;

namespace ObdaLio.Search
  {
  public static class MsmsConnection
    {
    public static void ConnectMsms(string mqparFile, int fileIndex)
      {
      DorleRaParams parameters = DorleRaParams.Read(mqparFile);
      GroupParams groupParameters = parameters.GetGroupParamsForFile(fileIndex);
      string filePath = parameters.FilePaths[fileIndex];
      RunLayer run = new Run(filePath).GetPosLayer();
      MsmsData msmsData = run.MsmsData;
      RawFileLayer rawFile = run.RawFileLayer;
      PeakListLayer peakListLayer = run.PeakListLayer;
      int iStart = 0;
      

      int i = iStart;
      while (i < rawFile.Ms2Count)
        {
        i++;
        }
      // Releases the run's resources once the scan loop has finished.
      run.Dispose();
      }
    }
  }
