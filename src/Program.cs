/*
 * Runs a command-line animation pipeline step over every clip list in an input directory, driving
 * external tools one after another and stopping on the first failure. Options give the three tool
 * executables, the input and output directories, a frame limit, and an XML file listing skeletons
 * eligible for DOF injection. For each clip list, the listed animation files are first modified in
 * place: a subtract pass when the name's blend id is 1, then an edit when the skeleton appears in
 * the XML. Then the clip list is handed to the coalesce tool, which writes into its own
 * subdirectory of the output directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Diagnostics;
using LORVIVIO.Base.OS;

namespace LORVIVIO.Pipeline.Animation.Coalesce
{
    internal sealed class Program
    {
        #region Constants
        /// <summary>
        /// Exit codes returned by Main; a nonzero exit code from any external tool is returned as
        /// is.
        /// </summary>
        private static readonly int EXIT_SUCCESS = 0;
        private static readonly int EXIT_ERROR = 1;

        private static readonly String OPTION_COALESCE_EXE = "coalesce";
        private static readonly String OPTION_ANIMCOMBINE_EXE = "combine";
        private static readonly String OPTION_ANIMEDIT_EXE = "edit";
        private static readonly String OPTION_INPUTDIR = "inputdir";
        private static readonly String OPTION_OUTPUTDIR = "outputdir";
        private static readonly String OPTION_FRAMELIMIT = "framelimit";
        private static readonly String OPTION_DOF_INJECTION_XML = "dofinjection";
        #endregion // Constants

        #region Main Function Entry-Point
        /// <summary>
        /// Main program entry function.
        /// Required for implementing a Console command (with arguably small logic).
        /// </summary>
        /// <returns>
        /// int indicating exit value (0 == success, otherwise failure)
        /// </returns>
        [STAThread]
        static int Main(string[] args)
        {
            int result = EXIT_SUCCESS;

            // Each long option maps to a single-letter short form and takes a required value;
            // values are later read back by long name through the Getopt indexer.
            Getopt g = new Getopt(args, new LongOption[]{new LongOption(OPTION_COALESCE_EXE, LongOption.ArgType.REQUIRED_ARGUMENT, 'c'),
                                                         new LongOption(OPTION_ANIMCOMBINE_EXE, LongOption.ArgType.REQUIRED_ARGUMENT, 'm'),
                                                         new LongOption(OPTION_ANIMEDIT_EXE, LongOption.ArgType.REQUIRED_ARGUMENT, 'e'),
                                                         new LongOption(OPTION_INPUTDIR, LongOption.ArgType.REQUIRED_ARGUMENT, 'i'),
                                                         new LongOption(OPTION_OUTPUTDIR, LongOption.ArgType.REQUIRED_ARGUMENT, 'o'),
                                                         new LongOption(OPTION_FRAMELIMIT, LongOption.ArgType.REQUIRED_ARGUMENT, 'f'),
                                                         new LongOption(OPTION_DOF_INJECTION_XML, LongOption.ArgType.REQUIRED_ARGUMENT, 'd')});

            // The 'as String' casts give null for an option that was not supplied, and the
            // existence checks below reject a null directory or file path.
            String exe_coalesce = g[OPTION_COALESCE_EXE] as String;
            String exe_animedit = g[OPTION_ANIMEDIT_EXE] as String;
            String exe_animcombine = g[OPTION_ANIMCOMBINE_EXE] as String;

            String inputdir = g[OPTION_INPUTDIR] as String;
            String outputdir = g[OPTION_OUTPUTDIR] as String;
            // Convert.ToInt32 on a null string gives 0, so a missing frame limit is passed to the
            // coalesce tool as -framelimit=0; non-numeric text throws here, outside any try.
            int endFrame = Convert.ToInt32(g[OPTION_FRAMELIMIT] as String);
            String filename_dof_injection_xml = g[OPTION_DOF_INJECTION_XML] as String;

            if (!(Directory.Exists(inputdir)))
            {
               System.Console.WriteLine("Error: Waiting room data missing from cache.");
               return (EXIT_ERROR);
            }

            // Only the top level of the input directory is searched, not subdirectories.
            String[] files = Directory.GetFiles(inputdir, "*.cliplist");

            if (files.Length == 0)
            {
                System.Console.WriteLine("Error: Nothing to coalesce.");
                return (EXIT_ERROR);
            }

            #region  Process Inputs

            if (!(System.IO.File.Exists(filename_dof_injection_xml)))
            {
                System.Console.WriteLine("Error: No file for eligible DOF injection skeletons: {0}.", filename_dof_injection_xml);
                return (EXIT_ERROR);
            }

            XDocument dofInjection_doc = XDocument.Load(filename_dof_injection_xml);
            // A deferred query over every "Item" element's text; it is enumerated once per clip
            // list against the document loaded above.
            IEnumerable<String> dofinjection_skeletons = from el in dofInjection_doc.Descendants("Item")
                                                    select el.Value;
            #endregion // Process Inputs

            // Each clip list is fully modified and coalesced before the next one starts, so an
            // early return leaves the outputs of earlier clip lists in place.
            foreach (String file in files)
            {
                #region Apply Additive/DOF Injection modifications.
                // Only the modification stage sits inside this try; the coalesce stage below has
                // no handler of its own.
                try
                {
                    System.Console.WriteLine("Applying animation modifications");

                    String slist = Path.GetFileName(file);
                    slist = slist.Substring(0, slist.IndexOf('.'));
                    String[] parts = slist.Split('@');
                    String skeleton = parts[1] + ".skel";
                    int blend_id = Convert.ToInt32(parts[2]);
                    List<String> filenames_anim = new List<String>();
                    // Each non-blank line of the clip list names one animation; surrounding
                    // whitespace is trimmed.
                    using (StreamReader sr = new StreamReader(file))
                    {
                        String filename;
                        while ((filename = sr.ReadLine()) != null)
                        {
                            if (!String.IsNullOrWhiteSpace(filename))
                                filenames_anim.Add(filename.Trim());
                        }
                        sr.Close();
                    }

                    /* Determine if this is a DOF injectable skeleton */
                    bool isDOFinjectionSkeleton = false;
                    // Exact, case-sensitive match, so the XML items must include the ".skel"
                    // extension to match.
                    foreach (String s in dofinjection_skeletons)
                        if (skeleton == s)
                        {
                            isDOFinjectionSkeleton = true;
                            break;
                        }

                    foreach (String filename_anim in filenames_anim)
                    {
                        // Everything from the first dot onward is replaced, so "clips/run.clip"
                        // becomes "clips/run.anim"; the file must exist before any tool runs.
                        String local_animfilename = filename_anim.Split('.')[0] + ".anim";
                        /* Check animfile exists. */
                        if (!(System.IO.File.Exists(local_animfilename)))
                        {
                            System.Console.WriteLine("Error: Animation file {0} doesn't exist to apply additive/DOF injection", local_animfilename);
                            result = EXIT_ERROR;
                            return (result);
                        }

                        /* AnimCombine /SUBTRACT recorded animations if in second Blend pass. */
                        if (blend_id == 1)
                        {
                            // The same file is given twice as input with -subtract at time 0, and
                            // the result overwrites that file.
                            String arguments = String.Format("-anims \"{0},{0}\" -subtract -time 0 -out \"{0}\" -nocompress -nopopups", local_animfilename);
                            ProcessStartInfo psi = new ProcessStartInfo();
                            psi.Arguments = arguments;
                            psi.FileName = exe_animcombine;
                            psi.WindowStyle = ProcessWindowStyle.Hidden;
                            psi.CreateNoWindow = true;
                            psi.RedirectStandardOutput = true;
                            psi.UseShellExecute = false;

                            using Process p_animcombine = Process.Start(psi);
                            // Standard output is read to the end before WaitForExit so a full
                            // output pipe cannot stall the child while this process waits for it.
                            String output = p_animcombine.StandardOutput.ReadToEnd();
                            p_animcombine.WaitForExit();
                            System.Console.WriteLine(output);
                            result = p_animcombine.ExitCode;
                            if (result != EXIT_SUCCESS)
                            {
                                return (result);
                            }
                        }

                        /* AnimEdit modifications for skeleton */
                        /* Inject the DOF if this is a DOF injection skeleton */
                        if (isDOFinjectionSkeleton)
                        {
                            // The edit tool is called with this fixed add operation; input and
                            // output are the same file, so it runs on the result of the subtract
                            // pass when both apply.
                            String N_PARENT_OF_NECKROOT = "-op add[134,0]=float(0.0)";
                            String arguments = String.Format("-anim=\"{0}\" -out=\"{0}\" {1}",
                                                                local_animfilename, N_PARENT_OF_NECKROOT);
                            // Directory separators in the whole argument string become the
                            // alternate separator, for example backslashes become forward slashes
                            // on Windows.
                            arguments = arguments.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            ProcessStartInfo psi = new ProcessStartInfo();
                            psi.Arguments = arguments;
                            psi.FileName = exe_animedit;
                            psi.WindowStyle = ProcessWindowStyle.Hidden;
                            psi.CreateNoWindow = true;
                            psi.RedirectStandardOutput = true;
                            psi.UseShellExecute = false;

                            using Process p_animedit = Process.Start(psi);
                            String output = p_animedit.StandardOutput.ReadToEnd();
                            p_animedit.WaitForExit();
                            System.Console.WriteLine(output);
                            result = p_animedit.ExitCode;
                            if (result != EXIT_SUCCESS)
                            {
                                return (result);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A clip list that can't be read or adjusted ends the run before it is coalesced.
                    System.Console.WriteLine("Error: Exception processing clip list file {0}: {1}", file, ex.Message);
                    return (EXIT_ERROR);
                }
                #endregion

                #region COALESCE Animations
                String cliplist_filename = Path.GetFileName(file);
                String cliplist_name = cliplist_filename.Substring(0, cliplist_filename.IndexOf('.'));
                String outputdir_fullpath = Path.Combine(outputdir, cliplist_name);
                String arguments_coalesce = String.Format("-cliplist=\"{0}\" -outdir=\"{1}\" -outprefix={2}_  -framelimit={3} -score -nopopups",
                                                            file,
                                                            outputdir_fullpath,
                                                            cliplist_name,
                                                            endFrame);
                /* Ensure the output directory exists. */
                if (!(Directory.Exists(outputdir_fullpath)))
                {
                    // CreateDirectory also creates any missing parent directories of the output
                    // path.
                    Directory.CreateDirectory(outputdir_fullpath);
                }

                ProcessStartInfo coalescePSI = new ProcessStartInfo();
                coalescePSI.Arguments = arguments_coalesce;
                coalescePSI.FileName = exe_coalesce;
                coalescePSI.WindowStyle = ProcessWindowStyle.Hidden;
                coalescePSI.CreateNoWindow = true;
                coalescePSI.RedirectStandardOutput = true;
                coalescePSI.UseShellExecute = false;

                using Process p_coalesce = Process.Start(coalescePSI);
                String output2 = p_coalesce.StandardOutput.ReadToEnd();
                p_coalesce.WaitForExit();
                System.Console.WriteLine(output2);
                // The coalesce tool's exit code becomes this program's exit code when nonzero.
                result = p_coalesce.ExitCode;
                if (result != EXIT_SUCCESS)
                {
                    return (result);
                }

                #endregion
            }

            // Reached only when every clip list succeeded, so the last stored exit code is zero.
            return (result);
        }
        #endregion // Main Function Entry-Point
    }

} // LORVIVIO.Pipeline.Animation.Coalesce namespace
