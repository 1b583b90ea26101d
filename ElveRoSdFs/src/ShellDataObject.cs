/*
 * Implements a drag-and-drop data object that extracts each dragged entry from the directory tree
 * into the folder of its drop path when FileDrop data is requested after the shell's drag loop
 * ends. Before GetData runs, FsFileNames must be set, aligned by index with the drop list.
 */
using System;
using System.Windows.Forms;
using System.IO;
using ElveRo.QuaroLix;

namespace ElveRo.SdFs
{
  public class ShellDataObject : DataObject
  {
    public string[] FsFileNames
    {
      set
      {
        m_fsFileNames = value;
      }
    }

    public ShellDataObject(ICDirectoryTree directory)
    {
      m_directory = directory;
    }

    public override object GetData(string format)
    {

      object ret = base.GetData(format);

      // Extraction waits until the drag has finished and runs at most once for each object.
      if ((DataFormats.FileDrop == format) && (!InDragLoop()) && (!downloaded))
      {

        int i;
        string[] srcFiles = (string[])ret;
        for (i = 0; i < srcFiles.Length; i++)
        {
          try
          {
            // Failures, including directories, are swallowed, so the other files still extract and
            // the list is still returned.
            DownloadFile(srcFiles[i], i);
          }
          catch (Exception)
          {
          }
        }

        downloaded = true;
      }

      return ret;
    }

    private void DownloadFile(string filename, int index)
    {
      // The index pairs each drop path with the tree path at the same position.
      ICFileInfo file = m_directory.Find(m_fsFileNames[index]);
      if (file.IsFile)
      {
        m_directory.Extract(Path.GetDirectoryName(m_fsFileNames[index]), Path.GetFileName(m_fsFileNames[index]), Path.GetDirectoryName(filename), Properties.Settings.Default.ExtractRecurse);
      }
      else
      {
        STracer.CSTracer.Instance.TraceWarning(String.Format("Cannot extract directories {0}\n", m_fsFileNames[index]));
        throw new SdSfError(String.Format("Cannot extract directories {0}", m_fsFileNames[index]));        
      }
    }

    private bool InDragLoop()
    {
      // A nonzero "InShellDragLoop" value means the drag is still in progress.
      return !(0 == (int)GetData("InShellDragLoop"));
    }


    private bool downloaded = false;
    private string[] m_fsFileNames;
    private ICDirectoryTree m_directory;
  }
}
