/*
 * Runs message workflows on background workers. An automatic-send loop repeatedly asks an editor
 * sending behaviour for messages. A receive loop polls a receiver whose MessageReceived event runs
 * transformers, filters, activities and reply building. Text of received messages to display comes
 * back as worker progress, is queued in ResponseQueue, and a separate response worker turns it
 * into message objects and raises MessageReceived. When a reply is built early, the activities are
 * deferred to ActivityQueue, which has its own worker, and the receive loop waits for that queue
 * before it exits. Single-message entry points send, reprocess or inject one message
 * synchronously, and every run ends with ClearDictionaries.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using DravaZo;
using DravaZo.Functions.Activities;
using DravaZo.Functions;
using DravaZo.Functions.Filters;
using DravaZo.Functions.Transformers;
using DravaZo.Functions.Senders;
using DravaZo.Functions.Receivers;
using DravaZo.Functions.Settings;
using DravaZo.Functions.EditorSendingBehaviours;
using DravaZo.Functions.SourceProviders;
using DravaZo.Workflow;
using DravaZo.Workflow.MessageTypeOptions;
using DravaZo.MessageLog;
using DravaZo.Notifications;
using System.Threading;
using DravaZo.Integrations;
using System.Diagnostics;

namespace DravaZo
{
	/// <summary>
	/// Passes itself as the host to every FunctionHelpers factory call. Workers are created lazily,
	/// so a Start call made while the matching worker field is non-null does nothing.
	/// </summary>
	public class SendReceiveManager : FunctionHost, ISendReceiveManager
	{
		/// <summary>
		/// Each worker field is non-null only while its worker exists. The completion handlers set
		/// it back to null, and that is what lets a later Start or queue call create a new worker.
		/// </summary>
		private BackgroundWorker receiverWorker;
		private BackgroundWorker autoSenderWorker;
		private BackgroundWorker activityProcessorWorker;
		private BackgroundWorker responseProcessorWorker;
		/// <summary>
		/// Reference point for the development-license halt in RunReceiverLoop: once 28 days have
		/// passed since this value, the receive loop stops processing messages.
		/// </summary>
		public DateTime StartTime { get; set; } = DateTime.Now;

		/// <summary>
		/// Kept in fields so the Stop methods can call Cancel on the provider or receiver from
		/// another thread while the loop is inside it.
		/// </summary>
		private ISourceProvider CurrentSourceProvider;
		private IReceiver CurrentReceiver;
		/// <summary>
		/// True while the response worker drains the queue. WaitForResponseQueueToEmpty checks this
		/// as well as the count, because the last message may already be dequeued but its event not
		/// yet raised.
		/// </summary>
		private bool processingResponseQueue;

		public System.Text.Encoding MessageEncoding = Helpers.GetEncoding(true);

		public event MessageEventHandler MessageReceived;
		public event MessageEventHandler MessageSentAutomatically;
		public event EventHandler SendAutomaticallyStarted;
		public event EventHandler SendAutomaticallyStopped;
		public event EventHandler ReceivingStarted;
		public event EventHandler<Guid> ReceivingStopped;
		public event EventHandler ReceivingStartedWorkflow;

		/// <summary>
		/// Holds the text of received messages for the response worker. Both enqueue and dequeue
		/// lock on the queue object itself.
		/// </summary>
		private Queue<string> ResponseQueue = new Queue<string>();
		/// <summary>
		/// Guards the creation and clearing of responseProcessorWorker, so that two concurrent
		/// callers cannot both start a worker.
		/// </summary>
		private readonly object responseCreationLock = new object();
		/// <summary>
		/// Holds instances whose activities were deferred because their reply was built early.
		/// activityProcessorWorkerLock plays the same role for this queue's worker as
		/// responseCreationLock does above.
		/// </summary>
		private Queue<WorkflowInstance> ActivityQueue = new Queue<WorkflowInstance>();
		private readonly object activityProcessorWorkerLock = new object();
		public event RaiseMessageEventHandler RaiseMessage;
		public event RaiseErrorEventHandler RaiseError;

		public bool StopWorkflowRequestedByWorkflow { get; set; } = false;

		public IReceiverSetting ReceiveConnection { get; set; }

		public IEditorSendingBehaviourSetting AutomaticSendClientBehaviourSettings { get; set; }

		public bool IsSendingAutomatically { get; set; }

		public DocumentManager DocumentManager { get; set; }

		public SendReceiveManager()
		{

		}

		/// <summary>
		/// Stores both arguments before starting, so later calls to the parameterless overload
		/// reuse them. Throws before changing any state if either argument is null.
		/// </summary>
		public void StartSendingAutomatically(IEditorSendingBehaviourSetting connection, DocumentManager documentManager)
		{
			if (connection == null)
			{
				throw new System.NullReferenceException("Send connection setting must be provided.");
			}

			if (documentManager == null)
			{
				throw new System.NullReferenceException("Document Manager must be provided.");
			}

			this.AutomaticSendClientBehaviourSettings = connection;
			this.DocumentManager = documentManager;
			StartSendingAutomatically();
		}

		public void StartSendingAutomatically()
		{
			if (AutomaticSendClientBehaviourSettings == null)
			{
				throw new System.NullReferenceException("Send connection setting must be set.");
			}

			// Only one send worker exists at a time. A call made while one is running changes
			// nothing and raises no event.
			if (autoSenderWorker == null)
			{
				autoSenderWorker = new BackgroundWorker();
				autoSenderWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(autoSenderWorker_RunWorkerCompleted);
				autoSenderWorker.WorkerReportsProgress = true;
				autoSenderWorker.WorkerSupportsCancellation = true;
				// BackgroundWorker raises ProgressChanged through the starting thread's
				// synchronization context when there is one, so MessageSentAutomatically handlers
				// receive each sent text wrapped in a Message on that thread.
				autoSenderWorker.ProgressChanged += (sender, eventArgs) =>
				{
					if (MessageSentAutomatically != null)
					{
						MessageSentAutomatically(this, new DravaZo.Message((string)eventArgs.UserState, false));
					}
				};
				autoSenderWorker.DoWork += (sender, e) =>
				{
					RunAutomaticSendingLoop();
				};
				autoSenderWorker.RunWorkerCompleted += (sender, eventArgs) =>
				{
				};

				autoSenderWorker.RunWorkerAsync();
				IsSendingAutomatically = true;

				if (SendAutomaticallyStarted != null)
				{
					SendAutomaticallyStarted(this, new EventArgs());
				}
			}
		}

		/// <summary>
		/// Runs when the send loop returns, whether it was cancelled, finished or errored. Clearing
		/// the field is what allows the next StartSendingAutomatically call to create a worker.
		/// </summary>
		private void autoSenderWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			autoSenderWorker = null;
			IsSendingAutomatically = false;

			if (SendAutomaticallyStopped != null)
			{
				SendAutomaticallyStopped(this, new EventArgs());
			}
		}

		/// <summary>
		/// Cancels the source provider first so a provider still working can return, then requests
		/// cancellation, which the loop sees at its next CancellationPending check. Does nothing
		/// when no worker exists.
		/// </summary>
		public void StopSendingAutomatically()
		{
			if (autoSenderWorker != null)
			{
				if (CurrentSourceProvider != null)
				{
					CurrentSourceProvider.Cancel();
				}

				autoSenderWorker.CancelAsync();
			}
		}

		/// <summary>
		/// Calls AutomaticSend whenever the configured Delay has elapsed and polls every 10 ms in
		/// between. With a 5-second Delay, the first send happens at once because nextDelayTime
		/// starts at now, and each later send falls due 5 seconds after the previous one began.
		/// </summary>
		private void RunAutomaticSendingLoop()
		{
			try
			{
				IAutomaticSendSetting automaticSendSetting = SystemSettings.Instance.GetAutomaticSendConnectionBySendConnection(AutomaticSendClientBehaviourSettings);
				var behaviourSetting = FunctionHelpers.GetEditorSendingBehaviourSettingById(AutomaticSendClientBehaviourSettings.Id);

				WorkflowInstance workflowInstance = new WorkflowInstance(behaviourSetting.Id, GetNextWorkflowInstanceID(behaviourSetting.Id));
				var behaviour = FunctionHelpers.GetEditorSendingBehaviourInstance(behaviourSetting, this, workflowInstance);

				DateTime nextDelayTime = DateTime.Now;
				while (!autoSenderWorker.CancellationPending)
				{
					if (nextDelayTime <= DateTime.Now)
					{
						nextDelayTime = DateTime.Now + automaticSendSetting.Delay;
						// Each pass starts with an empty list, so RootFunctionFinishedProcessing
						// commits or rolls back only the functions that ran for this message.
						FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();

						CurrentSourceProvider = behaviour.AutomaticSend(workflowInstance);

						// A pending provider has not produced a complete message yet. The same
						// workflowInstance is kept and tried again once the next delay has
						// elapsed.
						if (!CurrentSourceProvider.Pending)
						{
							RootFunctionFinishedProcessing(workflowInstance, CurrentSourceProvider);

							if (!hasErrored && workflowInstance.Message != null)
							{
								autoSenderWorker.ReportProgress(0, workflowInstance.Message.Text);
							}
						}

						// A finished provider ends the loop unless InfinateLoop is set; in that
						// case sending continues with a new instance.
						if (CurrentSourceProvider.Finished && !automaticSendSetting.InfinateLoop)
						{
							return;
						}

						// On error the loop raises RaiseError, logs the error against this
						// instance and stops. The finally block still clears the dictionaries, and
						// the worker then completes.
						if (hasErrored)
						{
							if (RaiseError != null)
							{
								RaiseError(this, ErroredFunction.ErrorMessage);
							}

							MessageLogger.Instance.AddMessage(new MessageEvent(ErroredFunction.ErrorMessage, workflowInstance, behaviourSetting.Id, LogItemStatus.Errored, LogItemDataType.Error));

							return;
						}

						if (CurrentSourceProvider.Pending)
						{
							Thread.Sleep(10);
						}
						else
						{
							// A completed message is followed by a fresh instance that carries the
							// next sequence number for this behaviour.
							workflowInstance = new WorkflowInstance(behaviourSetting.Id, GetNextWorkflowInstanceID(behaviourSetting.Id));
						}
					}
					else
					{
						Thread.Sleep(10);
					}
				}
			}
			catch (Exception exception)
			{
				// Logged and then rethrown, so BackgroundWorker hands the exception to
				// RunWorkerCompleted through its Error property.
				DravaZo.Log.Instance.Error(exception.ToString());
				throw;
			}
			finally
			{
				ClearDictionaries();
			}
		}

		public bool IsReceiving { get; set; }
		public bool IsHosted { get; set; } = false;
		public bool IsDevelopmentLicense { get; set; } = false;

		/// <summary>
		/// Raises SharedSettings.AlignmentGap to one more than the activity count when the count
		/// exceeds it. For example, 7 activities with a gap of 5 make the gap 8, while 5 activities
		/// leave it at 5.
		/// </summary>
		public void StartReceiving(IReceiverSetting connection)
		{
			ReceiveConnection = connection;
			if (connection.Activities != null && connection.Activities.Count > SharedSettings.AlignmentGap)
			{
				SharedSettings.AlignmentGap = connection.Activities.Count + 1;
			}

			StartReceiving();
		}

		public void StartReceiving()
		{
			if (ReceiveConnection == null)
			{
				throw new System.NullReferenceException("Receive connection setting must be provided,");
			}

			// Only one receive worker exists at a time; a call made while one exists has no
			// effect.
			if (receiverWorker == null)
			{
				receiverWorker = new BackgroundWorker();
				receiverWorker.WorkerReportsProgress = true;
				receiverWorker.WorkerSupportsCancellation = true;
				// Progress carries the received text. It is queued for the response worker only
				// when MessageReceived has subscribers; otherwise it is dropped.
				receiverWorker.ProgressChanged += (sender, eventArgs) =>
				{
					if (MessageReceived != null)
					{
						QueueResponseEvents((string)eventArgs.UserState);
					}
				};
				receiverWorker.DoWork += (sender, e) =>
				{
					RunReceiverLoop();
				};
				// Resets the worker field and IsReceiving so that StartReceiving can run again,
				// and passes the receiver setting's Id in ReceivingStopped.
				receiverWorker.RunWorkerCompleted += (sender, eventArgs) =>
				{
					ClearDictionaries();

					receiverWorker = null;
					IsReceiving = false;
					if (ReceivingStopped != null)
					{
						ReceivingStopped(this, ReceiveConnection.Id);
					}
				};

				// Set before the worker starts, so IsReceiving is already true when the loop
				// begins.
				IsReceiving = true;
				receiverWorker.RunWorkerAsync();

				if (ReceivingStarted != null)
				{
					ReceivingStarted(this, new EventArgs());
				}
			}
		}

		/// <summary>
		/// Raises ReceivingStartedWorkflow after the base behaviour. Both RunReceiverLoop and
		/// InjectMessage call this.
		/// </summary>
		public override void WorkflowStarted()
		{
			base.WorkflowStarted();

			if (ReceivingStartedWorkflow != null)
			{
				ReceivingStartedWorkflow(this, new EventArgs());
			}
		}

		/// <summary>
		/// Cancels the receiver first so that GetNext can return, then asks the worker to stop. The
		/// loop exits at its next CancellationPending check.
		/// </summary>
		public void StopReceiving()
		{
			if (receiverWorker != null)
			{
				if (CurrentReceiver != null)
				{
					CurrentReceiver.Cancel();
				}

				if (receiverWorker != null)
				{
					receiverWorker.CancelAsync();
				}
			}
		}

		/// <summary>
		/// Creates the receiver and a first WorkflowInstance, then calls GetNext repeatedly. The
		/// receiver's MessageReceived event is wired to ProcessReceivedMessage, and each completed
		/// message is committed and then given a new instance.
		/// </summary>
		private void RunReceiverLoop()
		{
			// CancelAsync sets CancellationPending at once. The receiver is still created below,
			// but the while loop body never runs for a disabled connection.
			if (ReceiveConnection.Disabled)
			{
				if (RaiseError != null)
				{
					RaiseError(this, "Cannot start receiving because " + ReceiveConnection.Name + " is not enabled.  Please edit it and set it to enabled.");
				}
				receiverWorker.CancelAsync();
			}

			IReceiverSetting receiverSetting = ReceiveConnection;
			WorkflowInstance workflowInstance = new WorkflowInstance(receiverSetting.Id, GetNextWorkflowInstanceID(receiverSetting.Id));

			CurrentReceiver = FunctionHelpers.GetReceiverInstance(receiverSetting, this, workflowInstance);

			// hasErrored is set when creating the receiver failed. In that case the error is
			// raised, the instance is disposed and the loop never starts.
			if (!hasErrored)
			{
				WorkflowStarted();
			}
			else
			{
				if (RaiseError != null)
				{
					RaiseError(this, ErroredFunction.ErrorMessage);
				}
				workflowInstance.Dispose();
				return;
			}

			// Tracks consecutive pending results. The first pending pass loops again at once, and
			// only further consecutive pending passes sleep 1 ms.
			bool pendingOnPreviousPass = false;

			int receiverPendingLoopCount = 0;
			try
			{
				// Removing before adding leaves exactly one subscription even if this receiver
				// instance already had the handler attached.
				CurrentReceiver.MessageReceived -= receiver_MessageReceived;
				CurrentReceiver.MessageReceived += receiver_MessageReceived;
				bool developmentLicenseHaltingNotificationSent = false;

				while (!receiverWorker.CancellationPending)
				{
					// Under a development license, each pass after 28 days from StartTime only
					// sleeps 500 ms and raises the halt error once, until the loop is cancelled.
					// If OverrideDevLicenseHalting is set, the flag is cleared instead and
					// processing continues.
					if(IsDevelopmentLicense)
					{
						if(StartTime.Add(new TimeSpan(28,0,0,0)) < DateTime.Now)
						{
							if(SharedSettings.OverrideDevLicenseHalting)
							{
								IsDevelopmentLicense = false;
							}
							else
							{
								if(developmentLicenseHaltingNotificationSent == false && RaiseError != null)
								{
									RaiseError(this, "Halted because of Development License restrictions. Please restart this workflow or upgrade to a Production License to resume.");
									developmentLicenseHaltingNotificationSent = true;
								}

								Thread.Sleep(500);
								continue;
							}
						}
					}

					FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();

					CurrentReceiver.GetNext(workflowInstance);

					// A complete result commits or rolls back the recorded functions, then marks
					// the receiver step as completed unless cancellation was requested.
					if (!CurrentReceiver.Pending)
					{
						pendingOnPreviousPass = false;
						RootFunctionFinishedProcessing(workflowInstance, CurrentReceiver);

						if (!receiverWorker.CancellationPending) //don't set as completed if the receiver was cancelled.
						{
							workflowInstance.MarkReceiverAsCompleted(receiverSetting);
						}
					}
					else
					{
						if (pendingOnPreviousPass)
						{
							receiverPendingLoopCount++;
							Thread.Sleep(1);
						}
						else
						{
							pendingOnPreviousPass = true;
						}
					}

					// Any error logs and raises the error for this instance, disposes it and ends
					// the loop.
					if (hasErrored)
					{
						MessageLogger.Instance.AddMessage(new MessageEvent(ErroredFunction.ErrorMessage, workflowInstance, receiverSetting.Id, LogItemStatus.Errored, LogItemDataType.Error));
						if (RaiseError != null)
						{
							RaiseError(this, ErroredFunction.ErrorMessage);
						}
						workflowInstance.Dispose();
						return;
					}

					if (CurrentReceiver.Finished)
					{
						workflowInstance.Dispose();
						return;
					}

					// Once a message is complete, a new instance is created. The old one is
					// disposed here only if it is not on the activity queue, because the activity
					// worker disposes queued instances after running their activities.
					if (!CurrentReceiver.Pending)
					{
						if (!workflowInstance.IsOnActivityQueue)
						{
							workflowInstance.Dispose();
						}

						workflowInstance = new WorkflowInstance(receiverSetting.Id, GetNextWorkflowInstanceID(receiverSetting.Id));
					}
				}
			}
			finally
			{
				// Before the loop exits, it waits up to about 60 seconds (6000 passes of 10 ms)
				// for queued activities to drain. If they have not drained it creates a
				// notification, and then it pauses a further 200 ms.
				if (ActivityQueue.Count > 0)
				{
					int i = 0;
					while (ActivityQueue.Count > 0 && i <= 6000)
					{
						i++;
						Thread.Sleep(10);
					}

					if (i > 6000)
					{
						NotificationsManager.Instance.CreateNotification("The workflow took over 60 seconds to stop running activities queued up.  Stopping anyway. Change the repsponse priority to 'After all Processing' if this occurs often as your workflow is running too slow. ", workflowInstance.Id, "CouldNotStopWorkflow");
					}

					Thread.Sleep(200);
				}

				ClearDictionaries();

				CurrentReceiver.MessageReceived -= receiver_MessageReceived;
			}
		}

		/// <summary>
		/// Commits or rolls back as a unit. With no error, every function recorded for the current
		/// message gets AllFunctionsSucceded; otherwise every one gets RollBack.
		/// </summary>
		private void RootFunctionFinishedProcessing(WorkflowInstance workflowInstance, IFunctionProvider provider)
		{
			if (!hasErrored)
			{
				foreach (var item in FunctionsProcessedForCurrentMessage)
				{
					item.AllFunctionsSucceded(workflowInstance);
				}
			}
			else
			{
				foreach (var item in FunctionsProcessedForCurrentMessage)
				{
					item.RollBack(workflowInstance);
				}
			}
		}

		/// <summary>
		/// The ref instance is passed on by value, so ProcessReceivedMessage cannot replace the
		/// caller's variable.
		/// </summary>
		void receiver_MessageReceived(object sender, ref WorkflowInstance workflowInstance)
		{
			ProcessReceivedMessage(workflowInstance);
		}

		/// <summary>
		/// Chooses when the reply is built. A malformed message on a responding receiver gets an
		/// error reply and stops. UponArrival builds the reply and defers activities. Otherwise
		/// transformers and then filters run, and a filtered message gets a reject reply.
		/// AfterValidation builds the reply and defers activities. In every other case activities
		/// run inline and the reply is built last.
		/// </summary>
		private void ProcessReceivedMessage(WorkflowInstance workflowInstance)
		{
			// A malformed message short-circuits only when the connection can respond; otherwise
			// it continues through normal processing.
			if (!((FunctionMessage)workflowInstance.Message).IsWellFormed && ReceiveConnection as IReceiverWithResponseSetting != null)
			{
				workflowInstance.SetReponseMessage(((FunctionMessage)workflowInstance.Message).GenerateErrorMessage((IReceiverWithResponseSetting)ReceiveConnection));
				return;

			}

			if (ReceiveConnection as IReceiverWithResponseSetting != null)
			{
				// With the UponArrival priority, the reply is built before transformers and
				// filters run. Activities are left to the activity queue, so the reply never waits
				// on them.
				if (((IReceiverWithResponseSetting)ReceiveConnection).ReponsePriority == ReturnResponsePriority.UponArrival)
				{
					GetResponseMessage(workflowInstance, ReceiveConnection as IReceiverWithResponseSetting);
					QueueProcessingActivities(workflowInstance);
					return;
				}
			}

			// A false result from the transform throws, with the instance's error message
			// appended.
			if (!ProcessTransformers(ReceiveConnection.Filters, workflowInstance))
			{
				throw new Exception("Error occured in the Receivers Transformers that prevent this workflow from running. " + workflowInstance.ErrorMessage);
			}

			// The return value is not used here. Whether the message was filtered is read from
			// CurrentActivityInstance.Filtered instead.
			ProcessFilters(ReceiveConnection.Filters, workflowInstance);

			if (workflowInstance.CurrentActivityInstance.Filtered)
			{
				if (ReceiveConnection as IReceiverWithResponseSetting != null)
				{
					workflowInstance.SetReponseMessage(((FunctionMessage)workflowInstance.Message).GenerateRejectMessage("Message rejected by receiving activity"));
				}
				return;
			}

			// The null check keeps an AfterValidation reply from replacing a reply that is already
			// set.
			if (ReceiveConnection as IReceiverWithResponseSetting != null && ((IReceiverWithResponseSetting)ReceiveConnection).ReponsePriority == ReturnResponsePriority.AfterValidation && workflowInstance.ResponseMessage == null)
			{
				GetResponseMessage(workflowInstance, ReceiveConnection as IReceiverWithResponseSetting);
				QueueProcessingActivities(workflowInstance);
				return;
			}

			// The text is reported to the receive worker's progress only when incoming messages go
			// to the current tab or the manager is hosted.
			if (ReceiveConnection.AddIncomingMessageToCurrentTab || IsHosted)
			{
				receiverWorker.ReportProgress(0, workflowInstance.Message?.Text);
			}

			ProcessActivities(ReceiveConnection.Activities, workflowInstance);

			// Called when no reply exists yet, or when an error, reject or custom response is
			// configured, which can replace a reply an activity set. For a connection without
			// response settings, GetResponseMessage receives null and does nothing.
			if (workflowInstance.ResponseMessage == null || ((IReceiverWithResponseSetting)ReceiveConnection).ReturnApplicationError || ((IReceiverWithResponseSetting)ReceiveConnection).ReturnApplicationReject || ((IReceiverWithResponseSetting)ReceiveConnection).ReturnCustomResponse)
			{
				GetResponseMessage(workflowInstance, ReceiveConnection as IReceiverWithResponseSetting);
			}
		}

		/// <summary>
		/// Keeps a per-root-function counter in SystemSettings that starts at 1. The first call for
		/// an id stores 1, returns it and leaves 2, so successive calls return 1, 2, 3. The lock on
		/// this serializes callers that share this manager.
		/// </summary>
		public int GetNextWorkflowInstanceID(Guid rootFunctionId)
		{
			lock (this)
			{
				if (!SystemSettings.Instance.WorkflowInstanceIdDictionary.ContainsKey(rootFunctionId))
				{
					SystemSettings.Instance.WorkflowInstanceIdDictionary[rootFunctionId] = 1;
				}

				return SystemSettings.Instance.WorkflowInstanceIdDictionary[rootFunctionId]++;
			}
		}

		/// <summary>
		/// Enqueues the text (a null message skips the enqueue and only rechecks the worker) and
		/// makes sure a response worker is running. A new worker is created only if none exists or
		/// the last one is not busy, so calls made while it drains just add to the queue.
		/// </summary>
		private void QueueResponseEvents(string message)
		{
			if (ResponseQueue == null)
			{
				throw new System.NullReferenceException("ResponseQueue is null.");
			}

			if (message != null)
			{
				lock (ResponseQueue)
				{
					ResponseQueue.Enqueue(message);
				}
			}

			lock (responseCreationLock)
			{
				if (responseProcessorWorker == null || !responseProcessorWorker.IsBusy)
				{
					responseProcessorWorker = new BackgroundWorker();
					responseProcessorWorker.WorkerReportsProgress = true;
					responseProcessorWorker.WorkerSupportsCancellation = true;

					responseProcessorWorker.DoWork += (sender, e) =>
					{
						var backgroundWorker = (BackgroundWorker)sender;

						try
						{
							processingResponseQueue = true;

							// Names the pool thread it runs on; the check skips the assignment
							// when the name is already set to this value.
							if (Thread.CurrentThread.Name != "QueueThreadWorker")
							{
								Thread.CurrentThread.Name = "QueueThreadWorker";
							}
							string dequeuedMessage = "";

							while (ResponseQueue.Count > 0)
							{
								lock (ResponseQueue)
								{
									// Checked again inside the lock, because another caller may
									// have emptied the queue between the outer check and taking
									// the lock.
									if (ResponseQueue.Count == 0)
									{
										break;
									}

									dequeuedMessage = ResponseQueue.Dequeue();
								}

								IDocumentManagerMessage receivedMessage = null;

								// Under WPF the object is built through
								// EnvironmentFunctions.Invoke. Both branches apply the same rule:
								// text longer than 100000 characters that does not start with
								// "MSH" becomes a DocumentManagerTextMessage, and anything else
								// becomes a Message. A 150000-character text starting with "MSH"
								// still becomes a Message.
								if (DravaZo.Functions.EnvironmentFunctions.Instance.IsRunningInWPF())
								{
									DravaZo.Functions.EnvironmentFunctions.Instance.Invoke(() =>
									{
										if (dequeuedMessage.Length > 100000 && !dequeuedMessage.StartsWith("MSH", StringComparison.Ordinal))
										{
											receivedMessage = new DocumentManagerTextMessage(dequeuedMessage, 0);
										}
										else
										{
											receivedMessage = new DravaZo.Message(dequeuedMessage, false);
										}
									});
								}
								else
								{
									if (dequeuedMessage.Length > 100000 && !dequeuedMessage.StartsWith("MSH", StringComparison.Ordinal))
									{
										receivedMessage = new DocumentManagerTextMessage(dequeuedMessage, 0);
									}
									else
									{
										receivedMessage = new DravaZo.Message(dequeuedMessage, false);
									}
								}

								// Handlers receive messages in queue order, on this worker's
								// thread.
								if (MessageReceived != null)
								{
									MessageReceived.Invoke(this, receivedMessage);
								}
							}
						}
						catch (Exception ex)
						{
							throw new Exception("An error occured in the ResponseProcessor.DoWork", ex);
						}
					};
					// Clears the worker field under the same lock as creation. Anything enqueued
					// after the drain loop's last check starts a new worker through
					// QueueResponseEvents(null).
					responseProcessorWorker.RunWorkerCompleted += (sender, eventArgs) =>
					{
						try
						{
							lock (responseCreationLock)
							{
								responseProcessorWorker = null;
							}

							if (ResponseQueue.Count > 0)
							{
								QueueResponseEvents(null);
							}
						}
						catch (Exception ex)
						{
							throw new Exception("An error occured in the ResponseProcessor.RunWorkerCompleted", ex);
						}
						finally
						{
							processingResponseQueue = false;
						}
					};

					lock (ResponseQueue)
					{
						// IsBusy is checked because RunWorkerAsync throws on a worker that is
						// already running.
						if (!responseProcessorWorker.IsBusy)
						{
							responseProcessorWorker.RunWorkerAsync();
						}
					}
				}
			}
		}

		/// <summary>
		/// Blocks the caller, polling every 10 ms, until the queue is empty and no drain is in
		/// progress. There is no timeout.
		/// </summary>
		public void WaitForResponseQueueToEmpty()
		{
			while (ResponseQueue.Count > 0 || processingResponseQueue)
			{
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Marks the instance as owned by the activity queue so the receive loop does not dispose
		/// it, queues it, and makes sure an activity worker is running. A null instance only
		/// rechecks the worker, in the same way as QueueResponseEvents.
		/// </summary>
		private void QueueProcessingActivities(WorkflowInstance workflowInstance)
		{
			if (workflowInstance != null)
			{
				workflowInstance.IsOnActivityQueue = true;
				lock (ActivityQueue)
				{
					ActivityQueue.Enqueue(workflowInstance);
				}
			}

			lock (activityProcessorWorkerLock)
			{
				if (activityProcessorWorker == null || !activityProcessorWorker.IsBusy)
				{
					activityProcessorWorker = new BackgroundWorker();
					activityProcessorWorker.WorkerReportsProgress = true;
					activityProcessorWorker.WorkerSupportsCancellation = true;

					activityProcessorWorker.DoWork += (sender, e) =>
					{
						if (Thread.CurrentThread.Name != "QueueThreadWorker")
						{
							Thread.CurrentThread.Name = "QueueThreadWorker";
						}

						while (ActivityQueue.Count > 0)
						{
							WorkflowInstance instance;
							lock (ActivityQueue)
							{
								if (ActivityQueue.Count == 0)
								{
									break;
								}
								instance = ActivityQueue.Dequeue();
							}

							// Reports through receiverWorker, so the text reaches the response
							// queue by way of the receive worker's ProgressChanged handler.
							if (ReceiveConnection.AddIncomingMessageToCurrentTab || IsHosted)
							{
								receiverWorker.ReportProgress(0, instance.Message.Text);
							}

							// Runs the receiver's activities for the dequeued instance, then
							// disposes it, since ownership passed to this worker when it was
							// queued.
							ProcessActivities(ReceiveConnection.Activities, instance);

							instance.Dispose();
						}
					};
					// Clears the worker field under its lock and starts another worker if
					// instances arrived after the drain loop ended.
					activityProcessorWorker.RunWorkerCompleted += (sender, eventArgs) =>
					{
						lock (activityProcessorWorkerLock)
						{
							activityProcessorWorker = null;
						}

						if (ActivityQueue.Count > 0)
						{
							QueueProcessingActivities(null);
						}
					};

					lock (ActivityQueue)
					{
						if (!activityProcessorWorker.IsBusy)
						{
							activityProcessorWorker.RunWorkerAsync();
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true when no filter is configured (Guid.Empty) and throws for an id that has no
		/// stored setting. Otherwise it returns the filter instance's result.
		/// </summary>
		public bool ProcessFilters(Guid filterId, WorkflowInstance workflowInstance)
		{
			if (filterId != Guid.Empty)
			{
				var settings = FunctionHelpers.GetFilterSettingById(filterId);

				if (settings == null)
				{
					throw new Exception("Cannot find filter " + filterId.ToString());
				}

				IFilter filterInstance = FunctionHelpers.GetFilterInstance(settings, this, workflowInstance);

				return filterInstance.FilterMessage(workflowInstance);
			}

			return true;
		}

		/// <summary>
		/// Runs activities in list order. Ids with no setting are skipped, as are activities whose
		/// setting can be disabled and is disabled. An instance that already carries an
		/// ErrorMessage after creation ends the whole list, so later activities do not run.
		/// </summary>
		public void ProcessActivities(List<Guid> activities, WorkflowInstance workflowInstance)
		{
			foreach (var id in activities)
			{
				IActivitySetting settings = FunctionHelpers.GetActivitySettingById(id, this);

				if (settings != null)
				{
					IActivity activityInstance = FunctionHelpers.GetActivityInstance(settings, this, workflowInstance);

					ISettingCanBeDisabled disabled = settings as ISettingCanBeDisabled;

					if (disabled != null && !disabled.DisableNotAvailable && disabled.Disabled)
					{
						continue;
					}

					if (!string.IsNullOrEmpty(activityInstance.ErrorMessage))
					{
						return;
					}

					activityInstance.ProcessActivity(workflowInstance);
				}
			}
		}

		/// <summary>
		/// Guid.Empty means no transformer and counts as success, and a missing setting throws.
		/// Otherwise the method returns Transform's result, and callers treat false as failure.
		/// </summary>
		public bool ProcessTransformers(Guid transformerId, WorkflowInstance workflowInstance)
		{
			if (transformerId == Guid.Empty)
			{
				return true;
			}

			ITransformerSetting settings = FunctionHelpers.GetTransformerSettingById(transformerId);

			if (settings == null)
			{
				throw new Exception("Cannot find transformer " + transformerId.ToString());
			}

			ITransformer transformerInstance = FunctionHelpers.GetTransformerInstance(settings, this, workflowInstance);

			return transformerInstance.Transform(workflowInstance);
		}

		/// <summary>
		/// Both overloads end in SendMessage, which creates a new sender instance bound to this
		/// host and instance on every call.
		/// </summary>
		public void ProcessSender(Guid senderId, WorkflowInstance workflowInstance)
		{
			ISenderSetting senderSetting = FunctionHelpers.GetSenderSettingById(senderId);

			ProcessSender(senderSetting, workflowInstance);
		}

		public void ProcessSender(ISenderSetting senderSetting, WorkflowInstance workflowInstance)
		{
			SendMessage(senderSetting, workflowInstance);
		}

		public void SendMessage(ISenderSetting senderSetting, WorkflowInstance workflowInstance)
		{
			ISender instance = FunctionHelpers.GetSenderInstance(senderSetting, this, workflowInstance);
			instance.Send(workflowInstance);
		}

		/// <summary>
		/// Fills the instance's reply from the response settings. A custom reply is built first
		/// from the template, transformed when a transformer is configured, and then has its
		/// variables processed. After that an error overrides everything, and then at most one of
		/// accept, reject, error or response-from-activity applies, in that order.
		/// </summary>
		private void GetResponseMessage(WorkflowInstance workflowInstance, IReceiverWithResponseSetting receiveAndRespondConnectionSetting)
		{
			if (receiveAndRespondConnectionSetting != null)
			{
				if (receiveAndRespondConnectionSetting.ReturnCustomResponse)
				{
					// The flag forces the receiver to be the current activity only while the
					// custom reply is built. The finally clears it even if building throws, and
					// the lock makes others that lock this activity list wait.
					lock (workflowInstance.Activities)
					{
						try
						{
							workflowInstance.ForceCurrentActivityToTheReceiver = true;
							workflowInstance.SetReponseMessage(DravaZo.Functions.FunctionHelpers.GetFunctionMessage(receiveAndRespondConnectionSetting.ResponseMessageTemplateRuntimeValue(workflowInstance), receiveAndRespondConnectionSetting.MessageType, receiveAndRespondConnectionSetting.MessageTypeOptions));

							if (receiveAndRespondConnectionSetting.Transformers != Guid.Empty && !receiveAndRespondConnectionSetting.TransformersNotAvailable)
							{
								ProcessTransformers(receiveAndRespondConnectionSetting.Transformers, workflowInstance);
							}

							((FunctionMessage)workflowInstance.ResponseMessage).ProcessVariables(workflowInstance);
						}

						finally
						{
							workflowInstance.ForceCurrentActivityToTheReceiver = false;
						}
					}
				}

				// When any function errored, the reply is an error built from the received message
				// in Activities[0], replacing any custom reply.
				if (hasErrored)
				{
					workflowInstance.SetReponseMessage(((FunctionMessage)workflowInstance.Activities[0].Message).GenerateErrorMessage(workflowInstance.ErrorMessage));
					return;
				}

				if (receiveAndRespondConnectionSetting.ReturnApplicationAccept)
				{
					// Accept becomes a reject when the check reports that the activities after the
					// receiver filtered the message.
					bool filteredBeforeResponseActivity = workflowInstance.CheckActivitiesAfterReceiverFiltered();

					IMessage responseMessage = null;

					if (filteredBeforeResponseActivity)
					{
						responseMessage = ((FunctionMessage)workflowInstance.Activities[0].Message).GenerateRejectMessage("Rejected because all activities filtered this message");
					}
					else
					{
						responseMessage = ((FunctionMessage)workflowInstance.Activities[0].Message).GenerateAcceptMessage(receiveAndRespondConnectionSetting);
					}

					workflowInstance.SetReponseMessage(responseMessage);
				}
				else if (receiveAndRespondConnectionSetting.ReturnApplicationReject)
				{
					workflowInstance.SetReponseMessage(((FunctionMessage)workflowInstance.Activities[0].Message).GenerateRejectMessage(receiveAndRespondConnectionSetting));
				}
				else if (receiveAndRespondConnectionSetting.ReturnApplicationError)
				{
					workflowInstance.SetReponseMessage(((FunctionMessage)workflowInstance.Activities[0].Message).GenerateErrorMessage(receiveAndRespondConnectionSetting));
				}
				else if (receiveAndRespondConnectionSetting.ReturnResponseFromActivity)
				{
					// Returns the chosen activity's own reply. If that activity has no instance,
					// for example because it was filtered out, a reject that names it is returned
					// instead.
					var instance = workflowInstance.GetActivityInstance(receiveAndRespondConnectionSetting.ReturnResponseFromActivityId);

					if (instance != null)
					{
						workflowInstance.SetReponseMessage(instance.ResponseMessage);
					}
					else
					{
						workflowInstance.SetReponseMessage(((FunctionMessage)workflowInstance.Activities[0].Message).GenerateRejectMessage("Invalid response type.  Could not return value from the activity '" + receiveAndRespondConnectionSetting.ReturnResponseFromActivityName + "' because it was not executed.  This probably is because the activity was filtered out."));
					}
				}
			}
		}

		/// <summary>
		/// Forwards text to RaiseMessage subscribers, if any; Error below does the same for
		/// RaiseError.
		/// </summary>
		private void Log(string p)
		{
			if (RaiseMessage != null)
			{
				RaiseMessage(this, p);
			}
		}

		private void Error(string p)
		{
			if (RaiseError != null)
			{
				RaiseError(this, p);
			}
		}

		private bool ValidateMessage(Message m)
		{
			return true;
		}

		/// <summary>
		/// Sends one message synchronously on the caller's thread. The text is wrapped as an
		/// HL7V2MessageType and added as the instance's first activity, the behaviour sends it, and
		/// then the functions commit or roll back. Errors are logged and raised rather than thrown,
		/// and the dictionaries are cleared even if something throws.
		/// </summary>
		public void RunSingleMessageSend(ISenderSetting connection, string message, IMessageTypeOptions messageTypeOptions)
		{
			try
			{
				FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();
				var behaviourSetting = FunctionHelpers.GetEditorSendingBehaviourSettingById(connection.Id);

				WorkflowInstance workflowInstance = new WorkflowInstance(behaviourSetting.Id, GetNextWorkflowInstanceID(behaviourSetting.Id));

				workflowInstance.AddActivity(new HL7V2MessageType(message, messageTypeOptions), behaviourSetting.Id);

				var behaviour = FunctionHelpers.GetEditorSendingBehaviourInstance(behaviourSetting, this, workflowInstance);
				behaviour.Send(workflowInstance);
				RootFunctionFinishedProcessing(workflowInstance, behaviour);

				if (hasErrored)
				{
					MessageLogger.Instance.AddMessage(new MessageEvent(ErroredFunction.ErrorMessage, workflowInstance, behaviourSetting.Id, LogItemStatus.Errored, LogItemDataType.Error));

					if (RaiseError != null)
					{
						RaiseError(this, ErroredFunction.ErrorMessage);
					}
				}
			}
			finally
			{
				ClearDictionaries();
			}
		}

		/// <summary>
		/// Runs a stored message through a receiver's activities on the caller's thread, with no
		/// receive loop. The message is logged as received, activities run inline, any reply is
		/// built and logged, and completion is logged before the commit or rollback.
		/// </summary>
		public void ReprocessMessage(IReceiverSetting connection, string message)
		{
			try
			{
				FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();

				var receiverSetting = FunctionHelpers.GetReceiverSettingById(connection.Id);

				IMessage receivedMessage = DravaZo.Functions.FunctionHelpers.GetFunctionMessage(message, receiverSetting.MessageType, receiverSetting.MessageTypeOptions);

				WorkflowInstance workflowInstance = new WorkflowInstance(receiverSetting.Id, GetNextWorkflowInstanceID(receiverSetting.Id));

				workflowInstance.AddActivity(receivedMessage, receiverSetting.Id);

				IReceiver receiver = FunctionHelpers.GetReceiverInstance(receiverSetting, this, workflowInstance, true);

				MessageLogger.Instance.AddMessage(new MessageEvent(message, workflowInstance, receiverSetting.Id, LogItemStatus.Processing, LogItemDataType.Received));

				ProcessActivities(receiverSetting.Activities, workflowInstance);

				if (receiverSetting as IReceiverWithResponseSetting != null)
				{
					GetResponseMessage(workflowInstance, receiverSetting as IReceiverWithResponseSetting);
					MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.ResponseMessage.Text, workflowInstance, receiverSetting.Id, LogItemStatus.Processing, LogItemDataType.Response));
				}

				MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, receiverSetting.Id, LogItemStatus.Completed));

				RootFunctionFinishedProcessing(workflowInstance, receiver);

				if (hasErrored)
				{
					MessageLogger.Instance.AddMessage(new MessageEvent(ErroredFunction.ErrorMessage, workflowInstance, receiverSetting.Id, LogItemStatus.Errored, LogItemDataType.Error));

					if (RaiseError != null)
					{
						RaiseError(this, ErroredFunction.ErrorMessage);
					}
				}
			}
			finally
			{
				ClearDictionaries();
			}
		}

		/// <summary>
		/// Works like ReprocessMessage, but first sets ReceiveConnection and calls WorkflowStarted.
		/// It returns the error message when a function errored, and otherwise the reply text, or
		/// null when no reply was built.
		/// </summary>
		public string InjectMessage(IReceiverSetting connection, string message)
		{
			try
			{
				DravaZo.Log.Instance.Debug("Message Injected");

				ReceiveConnection = connection;

				WorkflowStarted();

				FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();

				var receiverSetting = FunctionHelpers.GetReceiverSettingById(connection.Id);
				IMessage receivedMessage = FunctionHelpers.GetFunctionMessage(message, receiverSetting.MessageType, receiverSetting.MessageTypeOptions);

				WorkflowInstance workflowInstance = new WorkflowInstance(receiverSetting.Id, GetNextWorkflowInstanceID(receiverSetting.Id));

				workflowInstance.AddActivity(receivedMessage, receiverSetting.Id);

				// Raised with a null message, so MessageReceived handlers must accept null here.
				if (MessageReceived != null)
				{
					MessageReceived(this, null);
				}

				IReceiver receiver = FunctionHelpers.GetReceiverInstance(receiverSetting, this, workflowInstance, true);

				MessageLogger.Instance.AddMessage(new MessageEvent(message, workflowInstance, receiverSetting.Id, LogItemStatus.Processing, LogItemDataType.Received));

				ProcessActivities(receiverSetting.Activities, workflowInstance);

				if (receiverSetting as IReceiverWithResponseSetting != null)
				{
					GetResponseMessage(workflowInstance, receiverSetting as IReceiverWithResponseSetting);
					MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.ResponseMessage.Text, workflowInstance, receiverSetting.Id, LogItemStatus.Processing, LogItemDataType.Response));
				}

				MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, receiverSetting.Id, LogItemStatus.Completed));

				RootFunctionFinishedProcessing(workflowInstance, receiver);

				if (hasErrored)
				{
					MessageLogger.Instance.AddMessage(new MessageEvent(ErroredFunction.ErrorMessage, workflowInstance, receiverSetting.Id, LogItemStatus.Errored, LogItemDataType.Error));

					if (RaiseError != null)
					{
						RaiseError(this, ErroredFunction.ErrorMessage);
					}

					return ErroredFunction.ErrorMessage;
				}
				else
				{
					return workflowInstance.ResponseMessage?.Text;
				}
			}
			finally
			{
				ClearDictionaries();
			}
		}

		/// <summary>
		/// Lets other code raise MessageReceived directly, for example with an acknowledgement,
		/// without going through the response queue.
		/// </summary>
		public void RaiseMessageReceived(Message ack)
		{
			if (MessageReceived != null)
			{
				MessageReceived(this, ack);
			}
		}
	}
}
