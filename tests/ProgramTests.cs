/*
 * Runs the coalesce program end to end and checks its exit code, console output and files. The
 * constructor builds a fresh temporary root and Dispose deletes it. ClipList writes animations and
 * a clip list into that root, and Run or RunTools call Main with them. Each test then reads back
 * the files and the captured console text. Clip lists name each animation by an .xml path, while
 * the files written and checked are the .anim files beside them.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace LORVIVIO.Pipeline.Animation.Coalesce.Tests
{
    /// <summary>
    /// Runs Program.Main as a user does, with the stand-ins of stubs/ as the tools, on files written
    /// into a temporary folder whose path holds a space. The input folder is reached through a path
    /// that holds a '.'.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// Climbs four folders up from the test binary's folder to reach stubs.
        /// </summary>
        private static readonly String Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        private static readonly String DofOp = "op add[134,0]=float(0.0)";

        /// <summary>
        /// A new Guid per test instance gives each test its own root, so tests never share files.
        /// </summary>
        private readonly String m_root = Path.Combine(Path.GetTempPath(), "coalesce " + Guid.NewGuid().ToString("N"));
        private readonly String m_in;
        private readonly String m_out;
        private String m_output;

        public ProgramTests()
        {
            // The "." segment stays in the joined path, so Main receives it unnormalised.
            m_in = Path.Combine(m_root, ".", "in");
            m_out = Path.Combine(m_root, "out");
            Directory.CreateDirectory(m_in);
            // Only hero.skel is listed, so hero animations get the DofOp edit and npc animations
            // do not.
            File.WriteAllText(Path.Combine(m_root, "dof.xml"), "<Items><Item>hero.skel</Item></Items>");
        }

        public void Dispose()
        {
            Directory.Delete(m_root, true);
        }

        private String Anim(String name)
        {
            return Path.Combine(m_root, name + ".anim");
        }

        /// <summary>Writes the clip list and each animation it lists.</summary>
        private void ClipList(String name, params String[] anims)
        {
            foreach (String anim in anims)
                File.WriteAllText(Anim(anim), anim + " frames\n");
            // One full path per line; each line swaps the .anim file for an .xml path in the same
            // folder.
            File.WriteAllLines(Path.Combine(m_in, name + ".cliplist"), Array.ConvertAll(anims, a => Path.Combine(m_root, a + ".xml")));
        }

        private int Run(params String[] args)
        {
            // Main is non-public and static, so it is found by assembly-qualified type name with
            // NonPublic binding, and its boxed int result is the exit code.
            MethodInfo main = Type.GetType("LORVIVIO.Pipeline.Animation.Coalesce.Program, LORVIVIO.Pipeline.Animation.Coalesce")
                                  .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return (int)main.Invoke(null, new Object[] { args });
            }
            finally
            {
                // Restoring in finally means later tests write to the real console, and m_output
                // is filled even when Invoke throws.
                Console.SetOut(console);
                m_output = output.ToString();
            }
        }

        /// <summary>
        /// A test can pass its own combine tool to replace the default one.
        /// </summary>
        private int RunTools(String combine = null)
        {
            return Run("--coalesce", Path.Combine(Stubs, "coalesce"),
                       "--combine", combine ?? Path.Combine(Stubs, "animcombine"),
                       "--edit", Path.Combine(Stubs, "animedit"),
                       "--inputdir", m_in, "--outputdir", m_out, "--framelimit", "30",
                       "--dofinjection", Path.Combine(m_root, "dof.xml"));
        }

        private void RunHeroAndNpc()
        {
            // "run@hero@1" gives skeleton hero and blend id 1, so its animations are both
            // subtracted and DOF-injected. "idle@npc@0" gets neither.
            ClipList("run@hero@1", "run", "sprint");
            ClipList("idle@npc@0", "idle");
            Assert.Equal(0, RunTools());
        }

        [Theory]
        [InlineData("--inputdir {0}")]
        [InlineData("--inputdir={0}")]
        [InlineData("-i {0}")]
        public void OptionFormsAreRead(String form)
        {
            // Splitting on spaces before formatting makes "--inputdir={0}" one argument and "-i
            // {0}" two. All three forms reach the empty input folder, so Main exits with 1.
            Assert.Equal(1, Run(Array.ConvertAll(form.Split(' '), a => String.Format(a, m_in))));
            Assert.Contains("Error: Nothing to coalesce.", m_output);
        }

        [Fact]
        public void MissingInputFolderEndsBeforeAnyTool()
        {
            Assert.Equal(1, Run("--inputdir", Path.Combine(m_root, "none")));
            Assert.Contains("Error: Waiting room data missing from cache.", m_output);
        }

        [Fact]
        public void MissingDofInjectionListEndsBeforeAnyTool()
        {
            ClipList("run@hero@1", "run");
            Assert.Equal(1, Run("--inputdir", m_in, "--dofinjection", Path.Combine(m_root, "none.xml")));
            Assert.Contains("Error: No file for eligible DOF injection skeletons", m_output);
        }

        [Fact]
        public void SubtractPassRewritesEachAnimationOfBlendIdOne()
        {
            RunHeroAndNpc();
            Assert.StartsWith("run frames\nsubtracted " + Anim("run") + " at time 0\n", File.ReadAllText(Anim("run")));
            Assert.StartsWith("sprint frames\nsubtracted " + Anim("sprint") + " at time 0\n", File.ReadAllText(Anim("sprint")));
            Assert.Equal("idle frames\n", File.ReadAllText(Anim("idle")));
        }

        [Fact]
        public void DofInjectionEditsEachAnimationOfAListedSkeleton()
        {
            RunHeroAndNpc();
            Assert.EndsWith(DofOp + "\n", File.ReadAllText(Anim("run")));
            Assert.EndsWith(DofOp + "\n", File.ReadAllText(Anim("sprint")));
            Assert.DoesNotContain(DofOp, File.ReadAllText(Anim("idle")));
        }

        [Fact]
        public void CoalesceWritesIntoOutputFolderOfTheClipList()
        {
            RunHeroAndNpc();
            // Output goes to outputdir/<clip list name>/<clip list name>_coalesced.anim, and the
            // framelimit of 30 appears as its first line.
            Assert.Equal("framelimit 30\nidle frames\n", File.ReadAllText(Path.Combine(m_out, "idle@npc@0", "idle@npc@0_coalesced.anim")));
            Assert.Contains("coalesce: coalesced", m_output);
        }

        [Fact]
        public void MissingAnimationEndsRunBeforeCoalesce()
        {
            ClipList("run@hero@0", "run");
            File.Delete(Anim("run"));
            Assert.Equal(1, RunTools());
            Assert.Contains("Error: Animation file " + Anim("run") + " doesn't exist", m_output);
            // Since the folder does not exist, the run stopped before coalesce produced anything.
            Assert.False(Directory.Exists(m_out));
        }

        [Fact]
        public void ClipListNamedWithoutSkeletonEndsRunBeforeCoalesce()
        {
            // With no '@' fields, the name gives no skeleton, and Main reports an exception for
            // the clip list.
            ClipList("run", "run");
            Assert.Equal(1, RunTools());
            Assert.Contains("Error: Exception processing clip list file", m_output);
            Assert.False(Directory.Exists(m_out));
        }

        [Fact]
        public void FailingToolEndsRunWithItsCode()
        {
            String failing = Path.Combine(m_root, "failing");
            // A shell script that exits with 3. SetUnixFileMode makes it executable and throws on
            // Windows, so this test needs a Unix system.
            File.WriteAllText(failing, "#!/bin/sh\nexit 3\n");
            File.SetUnixFileMode(failing, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            ClipList("run@hero@1", "run");
            ClipList("walk@hero@1", "walk");
            // Main returns the failing tool's own exit code, 3, and no output folder is created.
            Assert.Equal(3, RunTools(failing));
            Assert.False(Directory.Exists(m_out));
        }
    }
}
