/*
 * Runs stitching of a tile layer, started either by the stitching service's manual request event
 * or by a direct call to Stitch. Stitch checks the license and the layer's readiness and asks for
 * a z-plane when there are several. Layers with more than one tile are sent to
 * OnRequestAlignTiles; a single tile goes straight to EnqueueForStitching. EnqueueForStitching
 * shows the options dialog and queues project and/or file jobs on the application's job director.
 * The last output folder and format are kept between runs, and the handlers attached in the
 * constructor are detached in OnDispose.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.UI.ViewModels
{
	public class StitchViewModel : ViewModelBase
	{
		private readonly IPerseusApplication	application;
		/// <summary>
		/// Each of these accessors asks MapsServices again on every use instead of caching the
		/// service.
		/// </summary>
		private	 IStitchingService				StitchingService		{ get => MapsServices.GetService<IStitchingService>();			}
		private ILicenseService					LicenseService			{ get => MapsServices.GetService<ILicenseService>();			}
		private IProjectService					ProjectService			{ get => MapsServices.GetService<IProjectService>();			}
		private IConfigurationService			ConfigurationService	{ get => MapsServices.GetService<IConfigurationService>();		}


		public					StitchViewModel
								(IPerseusApplication application)
		{
			this.application		= application;

			// Tiff is only the starting default; a file stitch later replaces it with the format
			// picked in the options dialog.
			CurrentOutputFormat		= ImageFormat.Tiff;

			// Both handlers must be removed with the same delegates in OnDispose, or the services
			// keep this view model reachable and its handlers keep firing.
			StitchingService.InitiateManualStitchingRequest			+= stitchingService_InitiateManualStitchingRequest;
			ProjectService.CurrentProjectChanging					+= ProjectService_CurrentProjectChanging;
		}

		protected override void			OnDispose						(bool					disposing)
		{
			if (disposing)
			{ 
				StitchingService.InitiateManualStitchingRequest			-= stitchingService_InitiateManualStitchingRequest;
				ProjectService.CurrentProjectChanging					-= ProjectService_CurrentProjectChanging;
			}

			base.OnDispose(disposing);
		}


		private void ProjectService_CurrentProjectChanging(object sender, CurrentProjectChangedEventArgs e)
		{
			// A null or empty location is skipped. Otherwise the test is a plain text prefix match
			// against the current project's folder, so a remembered folder under that project is
			// forgotten and the next run falls back to the project folder.
			if (!string.IsNullOrEmpty(this.CurrentOutputLocation) && this.CurrentOutputLocation.StartsWith(ProjectService.CurrentProject.FileSystemLocation))
			{
				this.CurrentOutputLocation = null;
			}
		}

		private void			stitchingService_InitiateManualStitchingRequest
								(object					sender,
								InitiateStitchingEventArgs
														e)
		{
			// Turns the layer carried by the event into a TileLayer and runs the same path as a
			// direct call.
			Stitch(e.TileLayer.GetTileLayerForAdapter());
		}

		public	string			CurrentOutputLocation	{ get; set; }
		public	ImageFormat		CurrentOutputFormat		{ get; set; }

		public void Stitch(TileLayer tileLayer)
		{
			try
			{
				// Failures throw inside the try, so the catch below logs them and shows them to
				// the user as one error dialog.
				if (!this.LicenseService.GetLicense(Maps.Licensing.Interfaces.LicenseOptionName.Stitching).IsActivated)
				{ throw new NotSupportedException("Stitching is not licensed"); }

				string reason;
				if (!this.StitchingService.IsReadyForStitching(tileLayer.CreateAdapter(), out reason))
				{ throw new Exception($"Can't stitch tile layer: {reason}"); }

				int planeIndex = 0;
				bool useAllPlanes = false;
				if (tileLayer != null && tileLayer.Planes > 1)
				{
					Length planeSpacing =	tileLayer.PlaneSpacing;
					Length firstPlaneDistance = tileLayer.FirstPlaneDistance;
					int numberOfPlanes = tileLayer.Planes;
					ZPlaneSelectViewModel zOptions = new ZPlaneSelectViewModel(tileLayer, tileLayer.FirstPlaneIndex, numberOfPlanes, firstPlaneDistance, planeSpacing);
					zOptions.ZIndex = tileLayer.DisplayPlane + 1;
					// Stitching all planes at once is offered only when the planes are aligned.
					zOptions.UseAllPlanesIsVisible = !tileLayer.PlanesUnaligned;
					if (this.ShowZPlaneSelectDialog(zOptions) != PromptResult.Ok) { return; }

					planeIndex = zOptions.ZIndex - 1;
					// For unaligned planes only the chosen plane is stitched, and it becomes the
					// layer's reference plane.
					if (tileLayer.PlanesUnaligned)
					{
						if (planeIndex != tileLayer.ReferencePlane)
						{ tileLayer.ReferencePlane = planeIndex; }
						useAllPlanes = false;
					}
					else
						{ useAllPlanes = zOptions.UseAllPlanes; }
				}
				else if (tileLayer != null)
				{
					// With one plane (or none), the first plane index is used and made the
					// reference plane, with no dialog shown.
					planeIndex = tileLayer.FirstPlaneIndex;
					if (planeIndex != tileLayer.ReferencePlane)
					{ tileLayer.ReferencePlane = planeIndex; }
				}
			
				// A grid larger than 1x1 goes to tile alignment first, with no selection; a single
				// tile is queued directly.
				if (tileLayer != null && (tileLayer.Rows > 1 || tileLayer.Columns > 1))
				{ this.OnRequestAlignTiles(tileLayer, planeIndex, null, useAllPlanes); }
				else
				{ EnqueueForStitching(tileLayer, planeIndex, null, useAllPlanes); }
			}
			catch (Exception exp)
			{
				Log.Error($"Exception thrown while stitching tile Layer '{tileLayer?.DisplayName}'.", exp);
				DialogService.ShowUnexpectedError($"Error when stitching tile Layer '{tileLayer?.DisplayName}'.", exp);
			}
		}

		/// <summary>
		/// Builds a free default file name and shows the stitching options dialog. Only on Ok does
		/// it queue jobs: one for the project, and one or more for a file, in either order of
		/// choice and possibly both.
		/// </summary>
		public void EnqueueForStitching(TileLayer tileLayer, int planeIndex, TileLayerSelection tileLayerSelection, bool useAllPlanes)
		{

			// Stitch job start
			string fileSystemLocation =	string.IsNullOrWhiteSpace(CurrentOutputLocation) ? this.ProjectService.CurrentProject.FileSystemLocation : this.CurrentOutputLocation;
			// The folder is searched with this name plus a wildcard. If any file or subfolder
			// starts with the name, a counter is appended, so when "Scan (stitched).tif" exists
			// the name becomes "Scan (stitched) (2)".
			string fileNameBase = tileLayer.DisplayName + " (stitched)";
			int i = 1;
			while (System.IO.Directory.GetDirectories(fileSystemLocation, fileNameBase + "*").Length > 0
				|| System.IO.Directory.GetFiles(fileSystemLocation, fileNameBase + "*.*", System.IO.SearchOption.TopDirectoryOnly).Length > 0)
				{
					i += 1;
					fileNameBase = tileLayer.DisplayName + " (stitched) (" + i.ToString() + ")";
				}
			// This path has no extension; it is only the suggestion the options dialog starts
			// from.
			string imageFile = System.IO.Path.Combine(fileSystemLocation, fileNameBase);
			
			// The recommended options are computed against the project folder, even when output
			// goes to a remembered folder.
			RecommendedStitchingOptions options = this.application.StitchManager.GetRecommendedStitchingOptions(tileLayer, this.ProjectService.CurrentProject.FileSystemLocation);
			StitchingOptionsViewModel stitchingOptionsViewModel = new StitchingOptionsViewModel( this.application.StitchManager, options, tileLayer, tileLayerSelection, this.CurrentOutputFormat, imageFile);
			this.ShowStitchingOptions(stitchingOptionsViewModel);
			if (stitchingOptionsViewModel.Result == MessageDialog.Result.Ok)
			{
				string projectLocation = this.ProjectService.CurrentProject.FileSystemLocation;
				Maps.Common.PerseusBase.IProcessingJobDirector jobDirector = this.application.ProcessingJobDirector;
				
				// The project job and the file job are independent checks, so one confirmed dialog
				// can queue both.
				if (stitchingOptionsViewModel.StitchToProject)
				{
					PerseusProject project = this.ProjectService.CurrentProject;
					LayerGroup owner = project.FindOwnerGroup(tileLayer, false);
					string baseName = tileLayer.DisplayName + " (stitched)";
					// The layer name is made unique within the group that owns the source layer,
					// and the image path is derived from that group and name inside the project
					// folder.
					baseName = project.GetUniqueLayerName(owner, baseName);
					string imageName = System.IO.Path.Combine( project.FileSystemLocation, PerseusProject.GetProjectFileSystemPath(owner, baseName));

					// When all planes are wanted, -1 is passed in place of a plane index, so one
					// project job covers every plane.
					StitchJob job = new StitchJob(tileLayer, (useAllPlanes ? -1 : planeIndex), tileLayer.TimeFrames -1, tileLayerSelection, projectLocation, imageName, stitchingOptionsViewModel.CropImage, stitchingOptionsViewModel.BlendTiles, stitchingOptionsViewModel.NormalizeBrightness, stitchingOptionsViewModel.IsScaleBarChecked);
					job.UseCalculatedPositions = stitchingOptionsViewModel.UseCalculatedPositions;
					job.Flattened = false;
					job.ImportPyramidToProject = true;
					job.ImageFormat = ImageFormat.PerseusImagePyramid;
					job.WaitForRegistration = true;
					jobDirector.QueueJob(job);
				}

				if(stitchingOptionsViewModel.StitchToFile)
				{
					string imageFileName = stitchingOptionsViewModel.Filename;
					string directory = System.IO.Path.GetDirectoryName(imageFileName);
					// Format and folder are remembered here, so the next run suggests the same
					// type and location.
					CurrentOutputFormat = stitchingOptionsViewModel.ImageFormat;
					string ext = System.IO.Path.GetExtension(imageFileName);
					CurrentOutputLocation = directory;
					StitchJob stitchJob = null;
					if (useAllPlanes)
					{
						string filenameWithoutExt = Path.GetFileNameWithoutExtension(imageFileName);
						// Writes one file per plane, from FirstPlaneIndex through FirstPlaneIndex
						// + Planes - 1, with the plane number padded to three digits: "out.tif"
						// with planes 0-2 gives "out-000.tif", "out-001.tif" and "out-002.tif".
						for (int plane = tileLayer.FirstPlaneIndex; plane < tileLayer.FirstPlaneIndex + tileLayer.Planes; plane++)
						{
							string filename = $"{filenameWithoutExt}-{plane:D3}{ext}";
							stitchJob = new StitchJob(tileLayer, plane, tileLayer.TimeFrames - 1, tileLayerSelection, projectLocation, Path.Combine(directory, filename), stitchingOptionsViewModel.CropImage, stitchingOptionsViewModel.BlendTiles, stitchingOptionsViewModel.NormalizeBrightness, stitchingOptionsViewModel.IsScaleBarChecked);
							stitchJob.UseCalculatedPositions = stitchingOptionsViewModel.UseCalculatedPositions;
							stitchJob.Flattened = false;
							stitchJob.ImportPyramidToProject = false;
							// A target width is passed only if the dialog marked it as set;
							// otherwise the job keeps its own default.
							if (stitchingOptionsViewModel.TargetImagePixelWidthSet)
							{ stitchJob.TargetImagePixelWidth = stitchingOptionsViewModel.TargetImagePixelWidth; }
							stitchJob.ImageFormat = this.CurrentOutputFormat;
							stitchJob.WaitForRegistration = true;
							jobDirector.QueueJob(stitchJob);
						}
					}
					else
					{
						stitchJob = new StitchJob(tileLayer, planeIndex, tileLayer.TimeFrames - 1, tileLayerSelection, projectLocation, imageFileName, stitchingOptionsViewModel.CropImage, stitchingOptionsViewModel.BlendTiles, stitchingOptionsViewModel.NormalizeBrightness, stitchingOptionsViewModel.IsScaleBarChecked);
						stitchJob.UseCalculatedPositions = stitchingOptionsViewModel.UseCalculatedPositions;
						stitchJob.Flattened = false;
						stitchJob.ImportPyramidToProject = false;
						if (stitchingOptionsViewModel.TargetImagePixelWidthSet)
						{ stitchJob.TargetImagePixelWidth = stitchingOptionsViewModel.TargetImagePixelWidth; }
						stitchJob.ImageFormat = this.CurrentOutputFormat;
						stitchJob.WaitForRegistration = true;
						jobDirector.QueueJob(stitchJob);
					}
				}
			}
		}
	}
}
