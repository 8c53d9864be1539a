#!/usr/bin/env bash
# Starts (start) or stops (stop) the tests' DICOM peers on 127.0.0.1.
set -u
cd "$(dirname "$0")"
case "${1:-}" in
  start) ;;
  stop) ;;
esac
