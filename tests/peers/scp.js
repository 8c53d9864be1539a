// The tests' MPPS and storage commitment SCP. It records each N-CREATE, N-SET and N-ACTION as a
// JSON line in <dir>/received.jsonl and answers a commitment request with an N-EVENT-REPORT on the
// same association, committing only the SOP instances listed in <dir>/held.txt.
const fs = require('fs');
const path = require('path');
const { Server, Scp, Dataset, constants, requests, responses } = require('dcmjs-dimse');
const { PresentationContextResult, Status, TransferSyntax } = constants;
const [port, dir] = process.argv.slice(2);

function record(type, request) {
  const dataset = request.getDataset();
  const line = { type, dataset: dataset ? dataset.getElements() : null };
  fs.appendFileSync(path.join(dir, 'received.jsonl'), JSON.stringify(line) + '\n');
}

function success(response) {
  response.setStatus(Status.Success);
  return response;
}

class TestScp extends Scp {
  associationRequested(association) {
    this.association = association;
    association.getPresentationContexts().forEach(({ context }) => {
      const syntaxes = context.getTransferSyntaxUids();
      const explicit = syntaxes.includes(TransferSyntax.ExplicitVRLittleEndian);
      context.setResult(PresentationContextResult.Accept, explicit ? TransferSyntax.ExplicitVRLittleEndian : syntaxes[0]);
    });
    this.sendAssociationAccept();
  }

  associationReleaseRequested() {
    this.sendAssociationReleaseResponse();
  }

  nCreateRequest(request, callback) {
    record('N-CREATE', request);
    callback(success(responses.NCreateResponse.fromRequest(request)));
  }

  nSetRequest(request, callback) {
    record('N-SET', request);
    callback(success(responses.NSetResponse.fromRequest(request)));
  }

  nActionRequest(request, callback) {
    record('N-ACTION', request);
    callback(success(responses.NActionResponse.fromRequest(request)));
    const heldFile = path.join(dir, 'held.txt');
    const held = fs.existsSync(heldFile) ? fs.readFileSync(heldFile, 'utf8').split(/\s+/) : [];
    const asked = request.getDataset().getElements();
    const refs = [].concat(asked.ReferencedSOPSequence || []);
    const committed = refs.filter((r) => held.includes(r.ReferencedSOPInstanceUID));
    const failed = refs.filter((r) => !held.includes(r.ReferencedSOPInstanceUID));
    const result = { TransactionUID: asked.TransactionUID };
    if (committed.length) result.ReferencedSOPSequence = committed;
    if (failed.length) result.FailedSOPSequence = failed.map((r) => ({ ...r, FailureReason: 0x0112 }));
    const report = new requests.NEventReportRequest(request.getRequestedSopClassUid(), request.getRequestedSopInstanceUid(), failed.length ? 2 : 1);
    report.setDataset(new Dataset(result, TransferSyntax.ImplicitVRLittleEndian));
    setTimeout(() => this.sendRequests(report), 100);
  }
}

new Server(TestScp).listen(Number(port));
