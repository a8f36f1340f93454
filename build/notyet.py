#!/usr/bin/env python3
"""Rewrites build/NotYet.props: the pool's files that don't compile yet.

Starts from the files named on the command line (or none), builds the tests (the pool and the test
files), leaves out each file the compiler names in an error, and repeats until they build.
PROJECT and NOTYET in the environment point it at another project and list (a private build)."""
import os, re, subprocess, sys
here = os.path.dirname(os.path.abspath(__file__))
root = os.path.dirname(here)
props = os.environ.get('NOTYET') or os.path.join(here, 'NotYet.props')
project = os.environ.get('PROJECT') or os.path.join(root, 'tests', 'Selnevan.Bridge.Tests.csproj')

def write(files):
    items = ''.join('    <NotYet Include="$(Root)%s" />\n' % f.replace('/', '\\') for f in sorted(files))
    open(props, 'w').write('<Project>\n  <ItemGroup>\n%s  </ItemGroup>\n</Project>\n' % items)

out = set(a.replace('\\', '/') for a in sys.argv[1:])
while True:
    write(out)
    r = subprocess.run(['dotnet', 'build', project, '-nologo', '-v', 'q'],
                       capture_output=True, text=True)
    bad = set()
    for line in r.stdout.splitlines():
        m = re.match(r'\s*(/\S+?\.cs)\(\d+,\d+\): error', line)
        if m:
            bad.add(os.path.relpath(m.group(1), root))
    if not bad:
        if r.returncode != 0:
            sys.exit(r.stdout[-3000:])
        break
    if bad <= out:
        sys.exit('left out but still built: ' + ' '.join(sorted(bad)))
    out |= bad
    print(len(out), 'left out', flush=True)
for f in sorted(out):
    print(f)
