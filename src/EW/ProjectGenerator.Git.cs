/*
 * Keeps saved project files under Git version control with LibGit2Sharp, syncs them with an
 * optional remote, keeps rotating numbered backup copies, and drives script generation across
 * tables and fields. Each public Git method clears Project.ProjErr, checks settings through
 * CheckGitSettings, then resolves the working folder through GetRepoFolder, whose layout depends
 * on whether GitRemoteUrl is set. Failures are reported by writing Project.ProjErr and returning
 * false or an empty value rather than by throwing. Every path that opens the status window with
 * ShowStatus2 closes it before returning. GenerateScript runs database-level generation first,
 * then each table and its fields, then the misc and other scripts, stopping early on an error or a
 * cancel unless it is a test run.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using LibGit2Sharp;

using Newtonsoft.Json;


namespace EW
{
	public partial class ProjectGenerator
	{
		/// <summary>
		/// Returns true only when a commit was actually made; a file that is absent from the
		/// working tree, unchanged or ignored returns false without setting ProjErr, and any
		/// exception is turned into ProjErr plus false.
		/// </summary>
		public bool CommitProject(string projFile, bool copyFile = false)
		{
			this.Project.ProjErr = string.Empty;

			if (!CheckGitSettings(projFile, false)) return false;

			try
			{
				string projNameOnly = common.GetFileNameWithoutExtension(projFile);
				string projNameExt = common.GetFileExtension(projFile);
			
				// With init true, a missing .git folder is created here, so the Repository opened
				// below always exists.
				string repoFolder = GetRepoFolder(projFile, true);
				
				string projFileName = projNameOnly + "." + projNameExt;
				string relPath = GetGitRelPath(projFile);
				// Without a remote, all projects share the backup-folder repository, so each file
				// goes under its own name-plus-hash subfolder such as "Shop_<hash>/Shop.ext". With
				// a remote, the repository is already per project, so the file sits at its root.
				string relSuff = relPath + "/" + projFileName;
				if (!string.IsNullOrEmpty(Project.GitRemoteUrl))
				{
					relSuff = projFileName;
				}

				string destFile = common.CombinePath(repoFolder, relSuff);
				common.ForceFolder(Path.GetDirectoryName(destFile));
				// When copyFile is false, destFile must already hold the current content, because
				// the status check below reads the working-tree copy and not projFile.
				if (copyFile) File.Copy(projFile, destFile, true);
				
				using (var repo = new Repository(repoFolder))
				{
					string branchName = GetGitBranchName(projNameOnly);
					// A freshly initialised repository has no branches until its first commit, so
					// master is checked out only when it exists.
					if (repo.Branches.Any(b => b.FriendlyName == "master"))
						Commands.Checkout(repo, "master");

                    // The path is relative to the repository root. Any state other than
                    // Nonexistent, Unaltered or Ignored, such as new or modified, leads to a
                    // commit.
                    FileStatus ProjFileStatus = repo.RetrieveStatus(relSuff);
					if (ProjFileStatus != FileStatus.Nonexistent)
					{                      
						if (ProjFileStatus != FileStatus.Unaltered && ProjFileStatus != FileStatus.Ignored)
						{
							string stgMsg = "Saving project version";
							AGPVars.STATUS.ShowStatus2(this.WindowHandle2, stgMsg);
							AGPVars.STATUS.DispStatus("Please wait...");
                            // Only this file is staged, but the commit records the whole index.
                            Commands.Stage(repo, relSuff);
							
							DateTime dt = DateTime.Now;
							var author = new Signature(Environment.UserName, Environment.UserDomainName, dt);
							var committer = author;

							// elap is seconds since midnight, giving one number per second of the
							// day; at 14:05:09 it is 14*3600 + 5*60 + 9 = 50709, so the default
							// message is the dotted date, then "50709", then the readable
							// timestamp in brackets.
							long elap = dt.Hour * 3600 + dt.Minute * 60 + dt.Second;
							string commitMessage = dt.ToString("yyyy.MM.dd.") + System.Convert.ToString(elap) +
								" (" + dt.ToString("yyy/MM/dd HH:mm:ss") + ")"; 

							velriRio.Progress iProg = AGPVars.EWPROG;
							if (GetVBoolean("GitCommitMessage"))
							{
								string cmtMsg = iProg.Prompt("Commit project", "Please enter commit message", commitMessage);
								// '|' is reserved as the separator placed before the product
								// version below, so it is replaced in user text; an empty answer
								// keeps the default message.
								if (!string.IsNullOrEmpty(cmtMsg)) commitMessage = cmtMsg.Replace('|', '-');
							}
							commitMessage = commitMessage + "|" + AGPVars.ProductFullMetaVersion;
							
							Commit commit = repo.Commit(commitMessage, author, committer);

                        	AGPVars.STATUS.CloseStatus();
							return true;
						}
					}
				}
				return false;
			}
			catch (Exception ex)
			{
				// The status window may not be open yet when the exception comes from folder or
				// copy work, so CloseStatus is called regardless.
				this.Project.ProjErr = ex.Message;
				AGPVars.STATUS.CloseStatus(); 
				return false;
			}
		}

		/// <summary>
		/// Without a remote, the backup folder is one repository shared by all projects. With a
		/// remote, each project gets its own repository under RootFolder\Repositories. The method
		/// returns the working folder, not the .git path.
		/// </summary>
		string GetRepoFolder(string projFile, bool init=true)
		{
			string repoDir = AGPVars.BackupFolder;
			if (!string.IsNullOrEmpty(Project.GitRemoteUrl))
			{
				repoDir = common.CombinePath(AGPVars.RootFolder, "Repositories");
				
				string fileDir = Path.GetDirectoryName(projFile);
				// A project file already stored inside the Repositories tree uses its own folder
				// as the repository, so it is not nested again under a name-plus-hash folder.
				if (IsSubDir(repoDir, fileDir))
				{
					repoDir = fileDir;
				}
				else
				{
					string relPath = GetGitRelPath(projFile);					
					repoDir = common.CombinePath(repoDir, relPath);
				}
			}
			common.ForceFolder(repoDir);
			string repoPath = common.CombinePath(repoDir, ".git");
			if (!Directory.Exists(repoPath) & init)
			{
				repoPath = Repository.Init(repoDir);
			}
			return repoDir;
		}

		/// <summary>
		/// This is a network call: it lists the remote's references with the project credentials
		/// and checks for refs/heads/&lt;branchName&gt;. As a side effect it registers the remote
		/// under the URL-derived name when that remote is missing. Without a remote URL it returns
		/// false.
		/// </summary>
		bool HasRemoteBranch(Repository repo, string branchName)
		{
			if (!string.IsNullOrEmpty(Project.GitRemoteUrl))
			{
				string remoteName = GetGitRemoteName(Project.GitRemoteUrl);
				var remote = repo.Network.Remotes.FirstOrDefault(r => r.Name == remoteName);
				if (remote == null)
				{
					repo.Network.Remotes.Add(remoteName, Project.GitRemoteUrl);
					remote = repo.Network.Remotes.FirstOrDefault(r => r.Name == remoteName);
				}
				var credentials = new UsernamePasswordCredentials
				{
					Username = Project.GitUserName,
					Password = Project.GitPassword,
				};

				IEnumerable<Reference> branches = repo.Network.ListReferences(
					remote,
					(url, fromUrl, types) => credentials);

				return branches.Any(r => r.CanonicalName == "refs/heads/" + branchName);
			}
			return false;
		}
		
		/// <summary>
		/// The pull runs first so remote commits are merged locally before pushing; a failed pull,
		/// including one that leaves conflicts, stops the sync before anything is pushed.
		/// </summary>
		public bool SyncProjectToGit(string projFile)
		{
			this.Project.ProjErr = string.Empty;

			if (!CheckGitSettings(projFile, true)) return false;		
			if (!PullProjectFromGit(projFile)) return false;
			return PushProjectToGit(projFile);
		}

		public bool PushProjectToGit(string projFile)
		{
			this.Project.ProjErr = string.Empty;

			if (!CheckGitSettings(projFile, true)) return false;

			// Unsaved changes are written to the file before pushing; any error in ProjErr at this
			// point stops the push.
			if (IsDirty())
			{
				Save(projFile);
			}

			if (!String.IsNullOrEmpty(Project.ProjErr)) return false;

			// Pushing only applies to projects with a remote URL; without one the method returns
			// false.
			if (!string.IsNullOrEmpty(Project.GitRemoteUrl))
			{
				
				string stgMsg = "Pushing project to Git";
				AGPVars.STATUS.ShowStatus2(WindowHandle2, stgMsg);
				AGPVars.STATUS.DispStatus("Please wait...");

				string repoDir = GetRepoFolder(projFile, true);
				string repoName = Path.GetFileName(repoDir);

				string projNameOnly = common.GetFileNameWithoutExtension(projFile);
				string branchName = GetGitBranchName(projNameOnly);
				
				string remoteName = GetGitRemoteName(Project.GitRemoteUrl);

				using (var repo = new Repository(repoDir))
				{					
					try
					{
					bool hasRemote = HasRemoteBranch(repo, branchName);

					var remote = repo.Network.Remotes.FirstOrDefault(r => r.Name == remoteName);
					if (remote == null)
					{
						repo.Network.Remotes.Add(remoteName, Project.GitRemoteUrl);
						remote = repo.Network.Remotes.FirstOrDefault(r => r.Name == remoteName);
					}
				
					// Checking out the branch and setting its upstream lets TrackingDetails
					// compare it with the remote branch after the fetch.
					Branch localBranch = Commands.Checkout(repo, branchName);
					repo.Branches.Update(localBranch,
						b => b.UpstreamBranch = "refs/heads/" + branchName,
						b => b.Remote = GetGitRemoteName(Project.GitRemoteUrl));
					string[] pushRefSpecs = new[] { "+refs/heads/" + branchName };
					
					var fetchOptions = new FetchOptions();
					fetchOptions.CredentialsProvider = (_url, _user, _cred) =>
						new UsernamePasswordCredentials
						{
							Username = Project.GitUserName,
							Password = Project.GitPassword,
						};

					// The fetch refreshes the remote state so the ahead count below reflects the
					// remote as it is now.
					repo.Network.Fetch(remoteName, pushRefSpecs, fetchOptions);
                    									
					// AheadBy is nullable; a null value is not 0, so the push still runs when the
					// ahead count is unknown.
					if (localBranch.TrackingDetails.AheadBy == 0)
					{
						AGPVars.STATUS.CloseStatus(); 
						return true;
					}
					PushOptions pushOptions = new PushOptions
					{
						CredentialsProvider = (_url, _user, _cred) =>
							new UsernamePasswordCredentials
							{
								Username = Project.GitUserName,
								Password = Project.GitPassword,
							}
					};
					// The leading '+' forces the update, so the remote branch is overwritten even
					// when the push is not a fast-forward.
					string pushRefSpec = "+refs/heads/" + branchName;
						repo.Network.Push(remote, pushRefSpec, pushOptions);
					}
					catch (Exception ex)
					{
						Project.ProjErr = "Error in repository '" + repoName + "': " + ex.Message;
						AGPVars.STATUS.CloseStatus(); 
						return false;
					}
				}
				AGPVars.STATUS.CloseStatus();
				return true;
			}
			return false;
		}
	
		/// <summary>
		/// Returns a short sync indicator: "↑" when the remote lacks the branch, otherwise the
		/// behind count with "↓" and the ahead count with "↑", joined by a space. For example, 2
		/// behind and 1 ahead gives "2↓ 1↑". The result is empty when the branch is in sync, when
		/// there is no remote, or on error, where ProjErr holds the message.
		/// </summary>
		public string FetchProjectFromGit(string projFile)
		{
			this.Project.ProjErr = string.Empty;
			if (!CheckGitSettings(projFile, true)) return string.Empty;

			string Indicator = string.Empty;
			if (!string.IsNullOrEmpty(Project.GitRemoteUrl))
			{
				string repoDir = GetRepoFolder(projFile, true);
				string repoName = Path.GetFileName(repoDir);
				
				string projNameOnly = common.GetFileNameWithoutExtension(projFile);
				string branchName = GetGitBranchName(projNameOnly);
				
				string remoteName = GetGitRemoteName(Project.GitRemoteUrl);

				using (var repo = new Repository(repoDir))
				{					
					var remote = repo.Network.Remotes.FirstOrDefault(r => r.Name == remoteName);
					if (remote == null)
					{
						repo.Network.Remotes.Add(remoteName, Project.GitRemoteUrl);
						remote = repo.Network.Remotes.FirstOrDefault(r => r.Name == remoteName);
					}
				
					try
					{
						bool hasRemote = HasRemoteBranch(repo, branchName);
						if (!hasRemote)
						{
							Indicator = '↑'.ToString();
						}
						else
						{
							Branch localBranch = Commands.Checkout(repo, branchName);
							repo.Branches.Update(localBranch,
								b => b.UpstreamBranch = "refs/heads/" + branchName,
								b => b.Remote = GetGitRemoteName(Project.GitRemoteUrl));
							string[] pushRefSpecs = new[] { "+refs/heads/" + branchName };
							
							var fetchOptions = new FetchOptions();
							fetchOptions.CredentialsProvider = (_url, _user, _cred) =>
								new UsernamePasswordCredentials
								{
									Username = Project.GitUserName,
									Password = Project.GitPassword,
								};

							repo.Network.Fetch(remoteName, pushRefSpecs, fetchOptions);

							if (localBranch.TrackingDetails.BehindBy != null && localBranch.TrackingDetails.BehindBy != 0)
							{
								// BehindBy is an int? joined to a string, so a value of 2 becomes
								// "2↓".
								Indicator += localBranch.TrackingDetails.BehindBy + '↓'.ToString();
							}
							if (localBranch.TrackingDetails.AheadBy != null && localBranch.TrackingDetails.AheadBy != 0)
							{
								if (!string.IsNullOrEmpty(Indicator)) Indicator += ' ';
								Indicator += localBranch.TrackingDetails.AheadBy + '↑'.ToString();
							}
						}
					}
					catch (LibGit2SharpException ex)
					{
						Project.ProjErr = "Error in repository '" + repoName + "': " + ex.Message;
					}
				}
			}
			return Indicator;
		}

		/// <summary>
		/// Returns true when there is nothing to pull, either because the remote branch does not
		/// exist or because the local branch is not behind. A pull that leaves conflicts returns
		/// false with the conflict count in ProjErr.
		/// </summary>
		public bool PullProjectFromGit(string projFile)
		{
			this.Project.ProjErr = string.Empty;

			if (!CheckGitSettings(projFile, true)) return false;

			if (!string.IsNullOrEmpty(Project.GitRemoteUrl))
			{
				
				string stgMsg = "Pulling project from Git";
				AGPVars.STATUS.ShowStatus2(WindowHandle2, stgMsg);
				AGPVars.STATUS.DispStatus("Please wait...");

				string repoDir = GetRepoFolder(projFile, true);
				string repoName = Path.GetFileName(repoDir);
				
				string projNameOnly = common.GetFileNameWithoutExtension(projFile);
				string branchName = GetGitBranchName(projNameOnly);
				
				string remoteName = GetGitRemoteName(Project.GitRemoteUrl);

				using (var repo = new Repository(repoDir))
				{					
					var remote = repo.Network.Remotes.FirstOrDefault(r => r.Name == remoteName);
					if (remote == null)
					{
						repo.Network.Remotes.Add(remoteName, Project.GitRemoteUrl);
						remote = repo.Network.Remotes.FirstOrDefault(r => r.Name == remoteName);
					}
				
					try
					{
						bool hasRemote = HasRemoteBranch(repo, branchName);
						if (!hasRemote)
						{
							AGPVars.STATUS.CloseStatus(); 
							return true;
						}
						Branch localBranch = Commands.Checkout(repo, branchName);
						repo.Branches.Update(localBranch,
							b => b.UpstreamBranch = "refs/heads/" + branchName,
							b => b.Remote = GetGitRemoteName(Project.GitRemoteUrl));
						string[] pushRefSpecs = new[] { "+refs/heads/" + branchName };
						
						var fetchOptions = new FetchOptions();
						fetchOptions.CredentialsProvider = (_url, _user, _cred) =>
							new UsernamePasswordCredentials
							{
								Username = Project.GitUserName,
								Password = Project.GitPassword,
							};

						repo.Network.Fetch(remoteName, pushRefSpecs, fetchOptions);

						// A null BehindBy is not 0, so the pull still runs when the behind count
						// is unknown.
						if (localBranch.TrackingDetails.BehindBy == 0)
						{
							AGPVars.STATUS.CloseStatus(); 
							return true;
						}
						var PullOpt = new PullOptions();
						PullOpt.MergeOptions = new MergeOptions();
						PullOpt.MergeOptions.FailOnConflict = false;
						// Conflicts do not abort the merge: conflicting files get merge markers
						// written into them and stay listed as conflicts in the index, which is
						// counted below.
						PullOpt.MergeOptions.FileConflictStrategy = CheckoutFileConflictStrategy.Merge;
						PullOpt.FetchOptions = fetchOptions;

						// The signature is used for any merge commit that the pull creates.
						Signature signature = new Signature(Environment.UserName, Environment.UserDomainName, new DateTimeOffset(DateTime.Now));

						Commands.Pull(repo,
							signature,
							PullOpt);

						// A null Index or Conflicts collection counts as zero conflicts.
						int cnflCount = repo.Index?.Conflicts?.Count() ?? 0;
						if (cnflCount > 0)
						{
							Project.ProjErr = cnflCount.ToString() + " conflicts exists in repository '" + repoName + "'. Please resolve conflicts first and then commit project.";
							AGPVars.STATUS.CloseStatus(); 
							return false;
						}
						AGPVars.STATUS.CloseStatus();
						return true;
					}
					catch (LibGit2SharpException ex)
					{
						Project.ProjErr = "Error in repository '" + repoName + "': " + ex.Message;
						AGPVars.STATUS.CloseStatus(); 
						return false;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Takes the last segment of the URL path without its extension, so a path ending in
		/// "/team/shop.git" gives the remote name "shop". A string that does not parse as an
		/// absolute URI passes an empty string to GetFileNameWithoutExtension.
		/// </summary>
		string GetGitRemoteName(string url)
		{
			string urlFile = string.Empty;
			if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) urlFile = Path.GetFileName(uri.LocalPath);
			return common.GetFileNameWithoutExtension(urlFile);
		}
		/// <summary>
		/// Every project uses the same branch, "master", whatever its file name.
		/// </summary>
		string GetGitBranchName(string FileName)
		{
			return "master";
		}

		/// <summary>
		/// The file name is joined by "_" to common.GetMD5Hash(projFile), so projects with the same
		/// name stay apart whenever those hashes differ.
		/// </summary>
		string GetGitRelPath(string projFile)
		{
			string relPath = common.GetFileNameWithoutExtension(projFile);
			string md5Hash = common.GetMD5Hash(projFile);
			return relPath + "_" + md5Hash;
		}

		public bool UseProjectVersioning()
		{
			string uProjVers = common.LoadRegValue("HKCU", common.reg_Section_Settings_General, "UseProjectVersioning");
			return common.ConvertToBoolean(uProjVers);
		}

		/// <summary>
		/// Keeps at most maxCount copies, with (1) always the newest. Example with maxCount 3 and
		/// existing (1), (2) and (3): the scan stops at 4 and steps back to 3, then (3) is deleted,
		/// (2) moves to (3), (1) moves to (2), and the project is copied to (1). A missing projFile
		/// returns true and makes no backup.
		/// </summary>
		bool BackupProject(string projFile, string backupFolder, int maxCount)
		{
			try
			{
				if (File.Exists(projFile))
				{
					string stgMsg = "Backing up project " + common.GetFileName(projFile);
					AGPVars.STATUS.ShowStatus2(WindowHandle2, stgMsg);
					AGPVars.STATUS.DispStatus("Please wait...");

					common.ForceFolder(backupFolder);

					string projNameOnly = common.GetFileNameWithoutExtension(projFile);
					string projNameExt = common.GetFileExtension(projFile);

					int bakIndex = 1;
					string bkupFile = common.CombinePath(backupFolder, BackupFileName(projNameOnly, projNameExt, bakIndex));
					// The scan stops at the first missing index, so copies numbered past a gap are
					// not touched by the rotation.
					while (File.Exists(bkupFile))
					{
						bakIndex += 1;
						bkupFile = common.CombinePath(backupFolder, BackupFileName(projNameOnly, projNameExt, bakIndex));
					}

					bakIndex -= 1;
					// Renaming runs from the highest index down so each move target has already
					// been vacated; going upward, File.Move would hit an existing file.
					for (int i = bakIndex; i > 0; i--)
					{
						bkupFile = common.CombinePath(backupFolder, BackupFileName(projNameOnly, projNameExt, i));
						if (i >= maxCount)
						{
							if (File.Exists(bkupFile)) File.Delete(bkupFile);
						}
						else
						{
							string prevFile = common.CombinePath(backupFolder, BackupFileName(projNameOnly, projNameExt, i + 1));
							if (File.Exists(bkupFile))
								File.Move(bkupFile, prevFile);
						}
					}

					bkupFile = common.CombinePath(backupFolder, BackupFileName(projNameOnly, projNameExt, 1));
					File.Copy(projFile, bkupFile, true);

					AGPVars.STATUS.CloseStatus(); 
				}
				return true;
			}
			catch (Exception ex)
			{
				this.Project.ProjErr = ex.Message;
				AGPVars.STATUS.CloseStatus(); 
				return false;
			}
		}

		/// <summary>
		/// Builds names like "Shop(2).ext", or "Shop(2)" when the extension is empty.
		/// </summary>
		string BackupFileName(string FileName, string FileExt, int Index)
		{ 
			return FileName + "(" + Index.ToString() + ")" + 
				(string.IsNullOrEmpty(FileExt) ? string.Empty : "." + FileExt); 
		}

		/// <summary>
		/// Deletes every file in Folder with the extension Ext unless its name, as returned by
		/// common.GetFileName, appears in ExceptionList; the comparison uses List.Contains, so it
		/// is case-sensitive.
		/// </summary>
		void DelFiles(string Folder, string Ext, List<string> ExceptionList)
		{
			var allFiles = Directory.GetFiles(Folder, "*." + Ext);
			foreach (string aFile in allFiles)
			{
				string nFile = common.GetFileName(aFile);
				if (!ExceptionList.Contains(nFile)) File.Delete(aFile);
			}
		}

		/// <summary>
		/// Returns the number of generated items. In a test run it stops after the first table that
		/// brings the count above zero, clears errors instead of aborting, and still runs the misc
		/// and other scripts. A real run returns the partial count on the first error or cancel.
		/// </summary>
		private int GenerateScript(bool testrun)
		{
			int GenCount = 0;

			CheckProjectID();

			LoadProjectVariables();
			
			AGPVars.gen_count_all = 0;			
			foreach (var aTable in Project.DB._Tables)
			{
				// Custom-report tables start each run with no error, so they skip the error block
				// below; non-custom tables with no fields are switched off.
				if (aTable.TblReportType == "custom" && !string.IsNullOrEmpty(aTable.TblCustomError))
					aTable.TblCustomError = string.Empty;

				if (aTable.TblReportType != "custom" && !(aTable.FieldCount > 0))
					aTable.TblGen = false;	
				
				// An error on a CUSTOMVIEW or REPORT table disables it; other table types instead
				// lose both the error and their custom SQL.
				if (!string.IsNullOrEmpty(aTable.TblCustomError))
				{
					if (aTable.TblType == "CUSTOMVIEW" || aTable.TblType == "REPORT")
					{
						aTable.TblGen = false;
					}
					else
					{
						aTable.TblCustomError = string.Empty;
						aTable.TblCustomSQL = string.Empty;
					}
				}
				
				// Each table is made current before its variables are loaded.
				Project.DB.SetTableItem(aTable.TblName);
				LoadTableVariables(aTable);
			}
			// The total is taken after the loop above, so tables switched off there are not part
			// of it.
			AGPVars.gen_count_all = GetGenCount();			
			AGPVars.gen_count = 0;

			bool LogicalName = true;
			if (LogicalName)
			{
				GenCount += GenDB(Project.DB, testrun);
				if (!string.IsNullOrEmpty(Project.ProjErr))
				{
					return 0;
				}
				if (testrun)
				{
					GenCount += CopySource(testrun, 0);
				}
				else
				{
					// The source copy first runs in test mode, and that result is passed as the
					// second argument to the real copy.
					int icnt = CopySource(true, 0);

					GenCount += CopySource(testrun, icnt);
					ShowProgress(0);
				}
				// A test run clears the error and carries on checking; a real run returns here.
				if (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled())
				{
					if (testrun)
						Project.ProjErr = string.Empty;
					else
						return GenCount;
				}
			}

			// Tables are visited by their 1-based sequence. Tables with TblSysGenUnits get a table
			// script even when TblGen is false, but only TblGen tables get field scripts.
			for (int iTbl = 1; iTbl <= Project.DB.TableCount; iTbl++)
			{
				AGPTable aTable = Project.DB.TableSeq(iTbl);
				if (aTable.TblGen || !string.IsNullOrEmpty(aTable.TblSysGenUnits))
				{
					Project.DB.SetTableSeq(iTbl);
					LoadTableVariables(aTable);
					GenCount += GenTableScript(aTable, testrun);

					// GenCount may already be above zero from GenDB or CopySource, so a test run
					// can break after the first table it visits, before that table's fields.
					if (testrun && GenCount > 0)
					{
						break;
					}

					if (!testrun && (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled()))
						return GenCount;
				}
				if (aTable.TblGen)
				{
					for (int iFld = 1; iFld <= aTable.FieldCount; iFld++)
					{
						AGPField aField = aTable.FieldSeq(iFld);
						
						if (aField.FldGenerate)
						{
							// The current table and field are set before each field script.
							Project.DB.SetTableSeq(iTbl);
							aTable.SetFieldSeq(iFld);
							GenCount += GenFieldScript(aField, testrun);

							if (!testrun && (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled()))
							{
								return GenCount;
							}
						}
					}
				}
			}

			if (LogicalName)
			{
				GenCount += GenMisc(testrun);

				if (!testrun && (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled()))
				{
					return GenCount;
				}

				GenCount += GenOtherScript(testrun, "other,simple,system", true);

				if (!testrun && (!string.IsNullOrEmpty(Project.ProjErr) || AGPVars.STATUS.StatusIsCancelled()))
				{
					return GenCount;
				}
			}
			return GenCount;
		}
		/// <summary>
		/// Makes TblVar unique among loaded tables, ignoring case, by appending 2, 3 and so on.
		/// Tables processed earlier are the ones renamed, so sorting tables without TblGen first
		/// lets generated tables keep their names. For example, a non-generated "Orders" and a
		/// generated "orders" turn the first into "Orders2".
		/// </summary>
		private void CheckTblVar(bool CheckCtrl = false)
		{

			StringComparison sci = StringComparison.CurrentCultureIgnoreCase;
			StringComparison sc = StringComparison.CurrentCulture;

			List<AGPTable> tblList = Project.DB._Tables.FindAll
				(x => x.TblLoaded && (x.TblReportType != "custom" || x.IncludeFiles)).OrderBy(y => y.TblGen ? 1 : 0).ToList();

			int seqno = 0; string sTblVar = string.Empty; string name = string.Empty;

			foreach (AGPTable Tbl in tblList)
			{
				seqno = 1;
				sTblVar = Tbl.TblVar;
				name = common.ToPascalCase(sTblVar);
				var found = tblList.Find(x => x.TblName != Tbl.TblName && sTblVar.Equals(x.TblVar, sci));
				while (found != null)
				{
					seqno = seqno + 1;
					sTblVar = Tbl.TblVar + seqno.ToString();
					name = common.ToPascalCase(sTblVar);
					found = tblList.Find(x => x.TblName != Tbl.TblName && sTblVar.Equals(x.TblVar, sci));
				}
				if (sTblVar != Tbl.TblVar) Tbl.TblVar = sTblVar;
			}
			// For each distinct ID of a table or report control in the "_views" folder, a
			// generated table whose TblVar ends with that ID is numbered when its PascalCase form
			// equals another loaded table's PascalCase TblVar followed by the PascalCase ID. For
			// example, if those forms come out as "OrdersList" on one table and "Orders" plus
			// "List" on another, the first table becomes "OrdersList2".
			if (CheckCtrl)
			{
				List<string> ctlList = new List<string>();
				foreach (AGPControl Ctrl in Project.Controls)
				{
					if ((Ctrl.CtrlType == "table" || Ctrl.CtrlType == "report") && Ctrl.CtrlOFolderID == "_views" 
						&& !ctlList.Contains(Ctrl.CtrlID)) ctlList.Add(Ctrl.CtrlID);
				}
				foreach (string ctlid in ctlList)
				{
					tblList = Project.DB._Tables.FindAll(x => x.TblGen && x.TblVar.EndsWith(ctlid, sci)).ToList();
					var tabList = Project.DB._Tables.FindAll(x => x.TblLoaded).ToList();

					foreach (AGPTable Tbl in tblList)
					{
						seqno = 1;
						sTblVar = Tbl.TblVar;
						name = common.ToPascalCase(sTblVar);
						var found = tabList.Find(x => x.TblName != Tbl.TblName && name.Equals(common.ToPascalCase(x.TblVar) + common.ToPascalCase(ctlid), sci));
						while (found != null)
						{
							seqno = seqno + 1;
							sTblVar = Tbl.TblVar + seqno.ToString();
							name = common.ToPascalCase(sTblVar);
							found = tabList.Find(x => x.TblName != Tbl.TblName && name.Equals(common.ToPascalCase(x.TblVar) + common.ToPascalCase(ctlid), sci));
						}
						if (sTblVar != Tbl.TblVar) Tbl.TblVar = sTblVar;
					}
				}
			}
			// Field variables are made unique within each generated table, comparing
			// case-sensitively against the table's earlier FldParm values and against every
			// generated table's TblVar. Underscores are prefixed until the name is free, for
			// example "Orders" becomes "_Orders", and FldVar is only written when the name
			// changed.
			string wrkvar = "";
			var allVar = Project.DB._Tables.FindAll(x => x.TblLoaded && x.TblGen).Select(x => x.TblVar).ToList();
			var fldList = new List<string>();

			foreach (AGPTable tbl in Project.DB._Tables)
			{
				if (tbl.TblLoaded && (tbl.TblGen || !string.IsNullOrEmpty(tbl.TblSysGenUnits)))
				{
					seqno = 0; fldList.Clear();
					foreach (AGPField fld in tbl._Fields)
					{
						string nextvar = fld.FldParm;
						wrkvar = nextvar;
						seqno = 1;
						while (fldList.Exists(v => v.Equals(wrkvar, sc)) || allVar.Exists(v => v.Equals(wrkvar, sc)))
						{
							seqno = seqno + 1;
							nextvar = "_" + nextvar;
							wrkvar = nextvar;
						}
						if (nextvar != fld.FldParm) fld.FldVar = nextvar;
						wrkvar = fld.FldParm;
						// The list keeps the original FldParm, not the prefixed name, so later
						// fields are compared with the original parameter names.
						fldList.Add(wrkvar);
					}
				}
			}
		}
	}
}
