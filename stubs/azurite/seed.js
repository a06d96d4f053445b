// Stand-in for the update files on the Azure Blob storage server: creates the "dalnevel" container in
// azurite with public (container) access, so UpdateService lists and downloads it anonymously through
// AzureStorage:SasUrl = http://127.0.0.1:10000/devstoreaccount1/dalnevel, and uploads the model XMLs,
// an image and the versioned installers. Uploading again gives each blob a new Last-Modified time.
// Usage: node seed.js   (azurite must be running: ./start.sh)
const fs = require('fs');
const path = require('path');
const { BlobServiceClient, StorageSharedKeyCredential } = require('@azure/storage-blob');

// Azurite's well-known development account.
const account = 'devstoreaccount1';
const accountKey = 'Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==';
const endpoint = process.env.AZURITE_BLOB_ENDPOINT || `http://127.0.0.1:10000/${account}`;
const containerName = 'dalnevel';

// Files to upload: everything in seed/ (extra model, image, installers) and the app's shipped model
// files (not the device list db.xml).
const seedDir = path.join(__dirname, 'seed');
const pdbDir = path.join(__dirname, '..', '..', 'DalneVel', 'src', 'Resources', 'Pdb');

function filesIn(dir, filter) {
  if (!fs.existsSync(dir)) return [];
  return fs.readdirSync(dir)
    .filter(name => fs.statSync(path.join(dir, name)).isFile() && filter(name))
    .map(name => path.join(dir, name));
}

async function main() {
  const service = new BlobServiceClient(endpoint, new StorageSharedKeyCredential(account, accountKey));
  const container = service.getContainerClient(containerName);
  await container.createIfNotExists({ access: 'container' });
  await container.setAccessPolicy('container');

  const files = [
    ...filesIn(pdbDir, name => name.toLowerCase().endsWith('.xml') && name.toLowerCase() !== 'db.xml'),
    ...filesIn(seedDir, () => true),
  ];
  for (const file of files) {
    const name = path.basename(file);
    await container.getBlockBlobClient(name).uploadFile(file);
    console.log(`uploaded ${name}`);
  }
  console.log(`container ${container.url}: ${files.length} blobs`);
}

main().catch(err => {
  console.error(err.message || err);
  process.exit(1);
});
