// Tests: Telemetry — run payload codec round trip, error batch upload to a local listener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Telemetry;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// Round-trips a run payload through its codec and posts an error batch to a loopback listener
	/// standing in for the ingest server.
	/// </summary>
	public class TelemetryTests
	{
		[Fact]
		public void RunPayloadV4EncodedByItsCodecReadsBackWithSameFieldsAndHash()
		{
			string runId = Guid.NewGuid().ToString("D");
			// The negative offset puts this local evening on the next UTC day, which is why
			// startedOnUtc reads a day later than the local date.
			DateTimeOffset now = new DateTimeOffset(2026, 8, 20, 23, 30, 0, TimeSpan.FromHours(-2));
			RunAnalyticsPayloadV4 payload = TelemetryStagingRunFixture.CreatePayload(
				runId, BuildDefinition.GetCurrentVersion() + "+qa-fixture", BuildDefinition.CurrentBuild.ToString(), now);

			byte[] bytes = RunAnalyticsPayloadV4Codec.Serialize(payload);

			Assert.True(RunAnalyticsPayloadV4Codec.TryRead(bytes, out RunAnalyticsPayloadV4 read));
			Assert.Equal(runId, read.runId);
			Assert.Equal(4, read.schemaVersion);
			Assert.Equal("2026-08-21", read.startedOnUtc);
			Assert.Equal("SpreadingWasteland", read.specialMissionId);
			Assert.Equal(new[] { "CutBuffCash", "ReduceItemCraftResult", "SlowConveyor" },
				Array.ConvertAll(read.taxSlots, slot => slot.effectId));
			// A slot activated at minute zero must stay distinct from one never activated, so 0
			// and null both survive the round trip.
			Assert.Equal(0L, read.taxSlots[0].activatedAtMinute);
			Assert.Null(read.taxSlots[1].activatedAtMinute);
			// The bytes re-encode identically, so the hash sent with them describes the payload.
			Assert.Equal(RunAnalyticsPayloadV2Codec.CalculateSha256(bytes),
				RunAnalyticsPayloadV2Codec.CalculateSha256(RunAnalyticsPayloadV4Codec.Serialize(read)));
			// Another version's codec does not take these bytes.
			Assert.False(RunAnalyticsPayloadV5Codec.TryRead(bytes, out _));
		}

		[Fact]
		public void ErrorBatchIsPostedToTheBaseUrlAndTheAcceptedReplyIsRead()
		{
			EngineLoop.Reset();
			// Port 0 lets the OS choose a free loopback port; the probe is stopped so HttpListener
			// can bind it.
			int port = FreePort();
			using var listener = new HttpListener();
			// HttpListener prefixes must end in a slash; the upload path checked below lies under
			// this prefix.
			listener.Prefixes.Add($"http://127.0.0.1:{port}/ingest/");
			listener.Start();

			// The last argument, 42, is the value the server later sees in the Steam build ID
			// header.
			var context = new TelemetryClientContext(
				"6f1c2a4e-8b3d-4c5e-9f70-a1b2c3d4e5f6", false, 1, "Common", "Ver.0.29.3", 3971650u, false, 42);
			// Round-trip format with invariant culture keeps the timestamp text independent of the
			// machine's culture.
			string now = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
			var batch = new ErrorTelemetryBatchV1
			{
				fileType = ErrorTelemetrySchema.BatchFileType,
				schemaVersion = ErrorTelemetrySchema.Version,
				batchId = Guid.NewGuid().ToString("D"),
				createdAtUtc = now,
				events = new List<ErrorTelemetryEventV1>
				{
					new ErrorTelemetryEventV1
					{
						fileType = ErrorTelemetrySchema.EventFileType, schemaVersion = ErrorTelemetrySchema.Version,
						errorId = Guid.NewGuid().ToString("D"), occurredAtUtc = now, logType = ErrorTelemetrySchema.LogTypeError,
						fingerprint = new string('a', 64), message = "Boom", stackTrace = string.Empty, occurrenceCount = 1,
						firstOccurredAtUtc = now, lastOccurredAtUtc = now, appVersion = "Ver.0.29.3", unityVersion = Application.unityVersion,
						buildVariant = "Common", isDevelopmentBuild = false, runId = null, sceneName = "Title",
						modDetected = false, modDetectionVersion = 1
					}
				}
			};
			byte[] body = ErrorTelemetryCodec.SerializeBatch(batch);
			// The file carries the exact serialized bytes, which the server must receive
			// unchanged.
			var batchFile = new ErrorTelemetryBatchFile("unused.batch.json", body, batch);

			// Collects what the server saw so the test thread can check it after the upload
			// finishes.
			var received = new TaskCompletionSource<(string Path, string Authorization, string SteamBuildId, byte[] Body)>();
			Task server = Task.Run(async () =>
			{
				// Only one request is served; a second upload would get no reply.
				HttpListenerContext request = await listener.GetContextAsync();
				using var copy = new MemoryStream();
				await request.Request.InputStream.CopyToAsync(copy);
				received.TrySetResult((request.Request.Url.AbsolutePath, request.Request.Headers["Authorization"],
					request.Request.Headers["X-ZALRALIA-Steam-Build-ID"], copy.ToArray()));
				byte[] reply = Encoding.UTF8.GetBytes(
					"{\"accepted\":true,\"duplicate\":false,\"batchId\":\"" + batch.batchId + "\"}");
				// This 201 reply with accepted true is what UploadAsync has to read back as
				// Accepted.
				request.Response.StatusCode = 201;
				request.Response.ContentType = "application/json";
				await request.Response.OutputStream.WriteAsync(reply);
				request.Response.Close();
			});

			IErrorTelemetryTransport transport = ErrorTelemetryTransportFactory.Create($"http://127.0.0.1:{port}/ingest/");
			UniTask<ErrorTelemetryUploadResult> upload = transport.UploadAsync(batchFile, context, "credential-1", CancellationToken.None);
			// Steps frames with short sleeps, so the listener thread can answer, until the upload
			// leaves Pending or 2000 frames pass.
			for (int frame = 0; frame < 2000 && upload.Status == UniTaskStatus.Pending; frame++)
			{
				EngineLoop.Step();
				Thread.Sleep(2);
			}

			Assert.Equal(UniTaskStatus.Succeeded, upload.Status);
			ErrorTelemetryUploadResult result = upload.GetAwaiter().GetResult();
			Assert.Equal(ErrorTelemetryUploadStatus.Accepted, result.Status);
			// Waiting for the server task ensures the captured request is complete before it is
			// read.
			Assert.True(server.Wait(5000));
			var seen = received.Task.Result;
			Assert.Equal("/ingest/v1/errors/batch", seen.Path);
			Assert.Equal("Bearer credential-1", seen.Authorization);
			Assert.Equal("42", seen.SteamBuildId);
			Assert.Equal(body, seen.Body);
		}

		static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}
	}
}
