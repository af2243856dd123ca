'use strict'
const path = require('path')
const { readConnection, McpClient } = require('./connection')

const version = require('./package.json').version
const locale = require(/^ru/i.test(process.env.LANG || '') ? './locale/ru.json' : './locale/en.json')

exports.name = 'prisaren-ai'

// config.connectionFile is the connection.json named in the harness's cordis.patch.yml entry.
exports.apply = (ctx, config) => {
  const logger = typeof ctx.logger === 'function' ? ctx.logger('prisaren-ai') : console
  const service = {
    connection: null,
    client: null,
    tools: [],
    // Reads the connection file again on each connect, so a reinstall takes effect at once.
    async connect() {
      service.connection = readConnection(config.connectionFile)
      service.client = new McpClient(service.connection)
      await service.client.initialize({ name: 'prisaren-ai', version })
      service.tools = await service.client.listTools()
      logger.info(locale.connected.replace('{url}', service.connection.url).replace('{count}', service.tools.length))
      return service.tools
    },
    callTool(name, args) {
      if (!service.client) throw new Error(locale.notConnected)
      return service.client.callTool(name, args)
    },
    skill(file) {
      return path.join(service.connection.skillsDirectory, file || 'SKILL.md')
    },
  }
  if (typeof ctx.set === 'function') ctx.set('prisaren', service)
  else ctx.prisaren = service
  const start = () => service.connect().catch(error => logger.warn(locale.failed.replace('{error}', error.message)))
  if (typeof ctx.on === 'function') ctx.on('ready', start)
  else start()
  return service
}
